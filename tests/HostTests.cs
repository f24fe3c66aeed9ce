/*
 * Runs the host's Program.Main in-process with console output and error captured, then checks its
 * exit code and printed text for one call that answers and one that throws.
 */
using System;
using System.IO;
using Prisavia.Engine.Host;
using Xunit;

namespace Prisavia.Engine.Tests
{
    public class HostTests
    {
        private static int Run(out string output, out string error, params string[] args)
        {
            var stdout = new StringWriter();
            var stderr = new StringWriter();
            // The old writers are restored in finally so later tests don't write into these
            // StringWriters, and the captured text is read there too, so both out values are set
            // even when Main throws.
            TextWriter oldOut = Console.Out, oldError = Console.Error;
            Console.SetOut(stdout);
            Console.SetError(stderr);
            try
            {
                return Program.Main(args);
            }
            finally
            {
                Console.SetOut(oldOut);
                Console.SetError(oldError);
                output = stdout.ToString().Trim();
                error = stderr.ToString().Trim();
            }
        }

        [Fact]
        public void AnOperationIsFoundByItsContractNamesAndAnswersInJson()
        {
            string output, error;
            // The arguments name the contract, then the operation, then one JSON argument (here a
            // quoted string), and the operation's answer is printed as JSON.
            Assert.Equal(0, Run(out output, out error, "FlowData", "GetFlowData", "\"none\""));
            Assert.Equal("null", output);
        }

        [Fact]
        public void AnOperationThatThrowsPrintsItsMessageAndExitsOne()
        {
            string output, error;
            // A null unit code makes GetAllUsers throw; Main prints just the message to standard
            // error and returns 1.
            Assert.Equal(1, Run(out output, out error, "PickUsers", "GetAllUsers", "null"));
            Assert.Equal("单位编号丢失", error);
        }
    }
}
