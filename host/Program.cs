// The start: does the service host's part for the facades of the Prisavia.Engine assembly.
//   dotnet run --project host -- <Contract> <Operation> [<json argument>...] [--cond Name=<json>...]
// An argument "@file" is read from that file. The result is printed as JSON.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Prisavia.Common.Domain;
using Prisavia.Common.Surface;

namespace Prisavia.Engine.Host
{
    public static class Program
    {
        public static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            TypeNameHandling = TypeNameHandling.Auto,
            ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
            Formatting = Formatting.Indented,
            Converters = { new TextConverter() }
        };

        /// <summary>
        /// Exit codes: 2 for a usage error or an operation that is not found, 1 when binding the
        /// arguments or running the operation throws, and 0 on success. Every argument after the
        /// first two that is not "--cond" becomes the next positional argument, in order.
        /// </summary>
        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: host <Contract> <Operation> [<json argument>...] [--cond Name=<json>...]");
                return 2;
            }
            var arguments = new List<string>();
            var cond = new Dictionary<string, string>();
            for (int i = 2; i < args.Length; i++)
            {
                // When "--cond" is the last argument it has no value after it, so it falls to the
                // else branch and is added as a positional argument.
                if (args[i] == "--cond" && i + 1 < args.Length)
                {
                    // The split stops at the first '=', so "Where=a=b" gives the name "Where" and
                    // the value "a=b". A repeated name keeps its last value. A value without '='
                    // yields one element, so pair[1] throws, and that happens before the try
                    // below.
                    string[] pair = args[++i].Split(new[] { '=' }, 2);
                    cond[pair[0]] = Read(pair[1]);
                }
                else
                    arguments.Add(Read(args[i]));
            }
            // Only the public types of the assembly that holds FlowFacade are searched.
            Type[] types = typeof(Prisavia.Engine.Domain.FlowFacade).Assembly.GetTypes().Where(t => t.IsPublic).ToArray();
            // All types are first searched by ServiceContract Name, and only then by class name.
            // So a contract name wins over a class that has the same name. Types without the
            // attribute give null from ContractName and never match.
            Type facade = types.FirstOrDefault(t => ContractName(t) == args[0]) ?? types.FirstOrDefault(t => t.Name == args[0]);
            // Overloads are told apart only by parameter count. The first public method whose
            // operation name matches and whose parameter count equals the number of positional
            // arguments is taken. Inherited public instance methods are searched as well.
            MethodInfo method = facade == null ? null : facade.GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static)
                .FirstOrDefault(m => OperationName(m) == args[1] && m.GetParameters().Length == arguments.Count);
            if (method == null)
            {
                Console.Error.WriteLine("no operation " + args[0] + "." + args[1] + " with " + arguments.Count + " arguments");
                return 2;
            }
            // A non-static operation needs a facade that Activator can construct without
            // arguments. This runs before the try, so a constructor failure does not reach
            // OnException.
            object target = method.IsStatic ? null : Activator.CreateInstance(facade);
            var baseFunc = target as BaseFunc;
            // Conditions reach the instance only when it derives from BaseFunc. For static
            // operations and other facades they are parsed and then dropped. No target type is
            // given, so JSON 5 becomes a long and a JSON object becomes a JObject.
            foreach (var pair in cond)
                if (baseFunc != null) baseFunc.Cond.Parameters[pair.Key] = new FuncParameter { Value = JsonConvert.DeserializeObject(pair.Value, Settings) };
            try
            {
                // Each argument is deserialized to the type of the parameter at the same position.
                // "\"abc\"" gives the string abc, while a bare abc is not valid JSON and lands in
                // the catch with exit code 1.
                object[] values = method.GetParameters().Select((p, i) => JsonConvert.DeserializeObject(arguments[i], p.ParameterType, Settings)).ToArray();
                object result = method.Invoke(target, values);
                // A void operation prints nothing, while a non-void operation that returns null
                // prints "null".
                if (method.ReturnType != typeof(void))
                    Console.WriteLine(JsonConvert.SerializeObject(result, Settings));
                return 0;
            }
            catch (Exception ex)
            {
                // Invoke wraps the operation's own exception in TargetInvocationException.
                // Unwrapping it means the printed message and the one passed to OnException are
                // the operation's.
                Exception error = ex is TargetInvocationException && ex.InnerException != null ? ex.InnerException : ex;
                // Only instance facades deriving from Function receive the exception. For static
                // operations target is null and this step is skipped.
                var function = target as Function;
                if (function != null) function.OnException(new ExceptionContext { Exception = error });
                Console.Error.WriteLine(error.Message);
                return 1;
            }
        }

        /// <summary>Writes what JSON cannot hold (an assembly, a method, a parameter) as its ToString().</summary>
        private class TextConverter : JsonConverter
        {
            /// <summary>
            /// Newtonsoft does not use this converter when reading, so deserializing these types
            /// falls back to the serializer's default handling.
            /// </summary>
            public override bool CanRead
            {
                get { return false; }
            }

            public override bool CanConvert(Type objectType)
            {
                // && binds tighter than ||, so the Type exclusion applies only to the MemberInfo
                // test. Type values therefore keep the serializer's own handling.
                return typeof(Assembly).IsAssignableFrom(objectType) || typeof(ParameterInfo).IsAssignableFrom(objectType)
                    || typeof(MemberInfo).IsAssignableFrom(objectType) && !typeof(Type).IsAssignableFrom(objectType);
            }

            public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
            {
                // For example, the MethodInfo of int Add(int, int) is written as "Int32 Add(Int32,
                // Int32)".
                writer.WriteValue(value.ToString());
            }

            public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
            {
                throw new NotSupportedException();
            }
        }

        private static string Read(string argument)
        {
            // "@args.json" reads the whole text of args.json, relative to the current directory.
            // An inline argument that begins with @ is always taken as a file name.
            return argument.StartsWith("@") ? File.ReadAllText(argument.Substring(1)) : argument;
        }

        /// <summary>
        /// Gives null both for types without ServiceContract and for contracts whose Name is not
        /// set.
        /// </summary>
        private static string ContractName(Type type)
        {
            var contract = type.GetCustomAttribute<ServiceContractAttribute>();
            return contract == null ? null : contract.Name;
        }

        private static string OperationName(MethodInfo method)
        {
            var operation = method.GetCustomAttribute<OperationContractAttribute>();
            return operation != null && operation.Name != null ? operation.Name : method.Name;
        }
    }
}
