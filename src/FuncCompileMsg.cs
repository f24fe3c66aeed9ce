/*
 * Settable bag that carries an error text, a function name, a return Type, an example string and
 * reflected parameter infos.
 */
using System;

namespace Prisavia.Engine.Domain
{
    public class FuncCompileMsg
    {
        public string Error { get; set; }

        public string FuncName { get; set; }

        public Type ReturnType { get; set; }

        public string FuncExam { get; set; }

        public System.Reflection.ParameterInfo[] Parameters { get; set; }
    }
}
