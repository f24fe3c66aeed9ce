/*
 * Compiles C# source with Roslyn into assembly bytes and loads them. Plugin source is emitted
 * under a unique name and loaded straight from memory. Workflow markup and rules are wrapped into
 * a generated class, written as a file under the Compile folder and loaded from that file. Both
 * paths share Emit, which builds the reference list once and turns compile errors into a single
 * exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;

namespace Prisavia.Engine
{
    /// <summary>
    /// 动态编译：插件函数在内存中编译，工作流标记编译为指定名称的程序集文件
    /// </summary>
    public static class BlockCompiler
    {
        /// <summary>
        /// Filled by the first Emit call and reused for every later compile in the process.
        /// </summary>
        private static List<MetadataReference> _references;

        /// <summary>
        /// 编译输出目录
        /// </summary>
        public static string GetCompileBaseDirectory()
        {
            // CreateDirectory does nothing when the folder already exists, so every call can
            // safely ensure it.
            string directory = Path.Combine(AppContext.BaseDirectory, "Compile");
            Directory.CreateDirectory(directory);
            return directory;
        }

        /// <summary>
        /// 在内存中编译源代码并加载
        /// </summary>
        public static Assembly GetCompiledAssembly(string source)
        {
            // The name is "Block" plus 32 hex digits. As a result, compiling the same source twice
            // loads two separate assemblies.
            return Assembly.Load(Emit("Block" + Guid.NewGuid().ToString("N"), source));
        }

        /// <summary>
        /// 把工作流标记和规则编译为程序集文件，其唯一的类型为 className 的工作流类
        /// </summary>
        public static Assembly CompileWorkflow(string xoml, string rules, string className, string outputAssemblyFile)
        {
            // For "A.B.Flow" the namespace is "A.B" and the class is "Flow". A name without a dot
            // gives -1, and Substring(0, -1) throws.
            int dot = className.LastIndexOf('.');
            // The markup and rules are embedded as string literals passed to the base constructor,
            // so they are only parsed when an instance is built.
            string source = "namespace " + className.Substring(0, dot) + " {\n"
                + "public class " + className.Substring(dot + 1)
                + " : System.Workflow.Activities.StateMachineWorkflowActivity, Prisavia.Workflow.ITokenWorkflowActivity {\n"
                + "public " + className.Substring(dot + 1) + "() : base(" + Literal(xoml) + ", " + Literal(rules) + ") { }\n"
                + "public Prisavia.Workflow.Token Token { get; set; }\n}\n}\n";
            string path = Path.Combine(GetCompileBaseDirectory(), outputAssemblyFile);
            // Any existing file with the same name is overwritten. The assembly name is the file
            // name without its extension, so "Flow1.dll" gives "Flow1".
            File.WriteAllBytes(path, Emit(Path.GetFileNameWithoutExtension(outputAssemblyFile), source));
            Assembly assembly = Assembly.LoadFrom(path);
            // Building one instance runs the base constructor over the markup and rules. Activator
            // wraps any error in TargetInvocationException, and the inner exception is what
            // reaches the caller.
            try
            {
                // 创建一次实例以检查标记和规则
                Activator.CreateInstance(assembly.GetType(className));
            }
            catch (TargetInvocationException ex)
            {
                throw ex.InnerException;
            }
            return assembly;
        }

        private static string Literal(string text)
        {
            // With quotes requested, a"b becomes "a\"b". Null becomes the C# keyword null, so the
            // base constructor receives a null argument.
            return text == null ? "null" : SymbolDisplay.FormatLiteral(text, true);
        }

        private static byte[] Emit(string assemblyName, string source)
        {
            if (_references == null)
            {
                // References are the runtime's trusted platform assemblies plus this assembly and
                // the one holding FlowMsg, so generated code can name the workflow types. Empty
                // paths and duplicate paths are dropped.
                _references = ((string)AppContext.GetData("TRUSTED_PLATFORM_ASSEMBLIES")).Split(Path.PathSeparator)
                    .Concat(new[] { typeof(BlockCompiler).Assembly.Location, typeof(Prisavia.Workflow.FlowMsg).Assembly.Location })
                    .Where(p => p.Length > 0).Distinct()
                    .Select(p => (MetadataReference)MetadataReference.CreateFromFile(p)).ToList();
            }
            CSharpCompilation compilation = CSharpCompilation.Create(assemblyName,
                new[] { CSharpSyntaxTree.ParseText(source) }, _references,
                new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary));
            using (var stream = new MemoryStream())
            {
                var result = compilation.Emit(stream);
                // Only error diagnostics are joined into the message, one per line, so warnings
                // never stop a compile.
                if (!result.Success)
                    throw new InvalidOperationException(string.Join(Environment.NewLine,
                        result.Diagnostics.Where(d => d.Severity == DiagnosticSeverity.Error).Select(d => d.ToString())));
                return stream.ToArray();
            }
        }
    }
}
