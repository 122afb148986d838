/*
 * Runs the built TorraVan.dll through dotnet as a child process with its own temporary company
 * data and talks to it over TCP with Client.Send. Run kills any program still running when a test
 * ends, which frees its port and the instance lock for the next test. Terminate checks that a
 * Terminate request makes the program exit with code 1 within 20 seconds.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using Xunit;

namespace TorraVan.Tests
{
    // Starts the built program as its own process; the instance lock allows one at a time.
    public class ProgramTests
    {
        private static Process Start(string argument)
        {
            ProcessStartInfo info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
            info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "TorraVan.dll"));
            info.ArgumentList.Add(argument);
            // PEACHTREE_DATA is set only in the child's environment, so each started program gets
            // a fresh data folder and the test process's own value is left alone.
            info.Environment["PEACHTREE_DATA"] = Client.NewData();
            return Process.Start(info);
        }

        private static void Run(string argument, Action<Process> test)
        {
            using Process program = Start(argument);
            try
            {
                test(program);
            }
            finally
            {
                if (!program.HasExited)
                    program.Kill();
            }
        }

        private static void Terminate(Process program, int port)
        {
            // An IOException from Send is ignored; only the exit that follows is checked.
            try
            {
                Client.Send(port, "<Action>Terminate</Action>");
            }
            catch (IOException)
            {
            }
            Assert.True(program.WaitForExit(20000));
            Assert.Equal(1, program.ExitCode);
        }

        [Fact]
        public void Started_on_a_port_it_serves_refuses_a_second_copy_and_ends_on_Terminate()
        {
            Run("18893", program =>
            {
                Assert.Equal("starting TorraVan version 2.1", program.StandardOutput.ReadLine());
                Assert.Equal("OK", Utility.GetElement("status", Client.Send(18893, "<Action>GetCompanyInfoList</Action>")));

                // The second copy has another port and another data folder, so the refusal tested
                // here does not rest on a shared port or shared data.
                Run("18894", second =>
                {
                    Assert.Equal("TorraVan is already running!", second.StandardOutput.ReadToEnd().Trim());
                    Assert.True(second.WaitForExit(20000));
                });

                Terminate(program, 18893);
            });
        }

        [Fact]
        public void Test_argument_prints_the_company_list_then_serves_on_the_default_port()
        {
            Run("test", program =>
            {
                Assert.Equal("Test started", program.StandardOutput.ReadLine());
                StringBuilder printed = new StringBuilder();
                // Each line before the start line is kept with a newline after it, which is why
                // the printed reply must end in <EOF> followed by a newline.
                for (string line = program.StandardOutput.ReadLine(); line != "starting TorraVan version 2.1"; line = program.StandardOutput.ReadLine())
                    printed.Append(line).Append('\n');

                Assert.StartsWith("<ApResponse><action></action><message></message><status>OK</status>", printed.ToString());
                Assert.Contains("<CompanyName>Sample Bakery Ltd</CompanyName>", printed.ToString());
                Assert.EndsWith("</ApResponse><EOF>\n", printed.ToString());
                Assert.Equal("OK", Utility.GetElement("status", Client.Send(18890, "<Action>GetCompanyInfoList</Action>")));

                Terminate(program, 18890);
            });
        }
    }
}
