/*
 * Runs the dnppodps2eps entry point in-process against a fresh temporary job folder and judges the
 * outcome by its event log entries and by the files it leaves behind. Each test writes a minimal
 * PostScript job and runs the program. It then checks that the job was moved into a GUID-named
 * subfolder, and that the path either reached an IPC listener or was written to a hand-off file.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using ps2epsListener;
using Xunit;

namespace dnppodps2eps.Tests
{
    public class ProgramTests : IDisposable
    {
        readonly string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        readonly string jobs;

        public ProgramTests()
        {
            jobs = Directory.CreateDirectory(Path.Combine(dir, "jobs")).FullName;
            Directory.SetCurrentDirectory(jobs);
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(dir, "registry"));
        }

        public void Dispose()
        {
            // Leaves the jobs folder first, so the tree being deleted is not the current
            // directory.
            Directory.SetCurrentDirectory(Path.GetTempPath());
            Directory.Delete(dir, true);
        }

        // Runs the program as the print port does; returns its event log entries.
        string Run(params string[] args)
        {
            // A new log folder per run keeps entries from earlier runs in the same test out of the
            // result, and an absent Application folder yields an empty string.
            string log = Path.Combine(dir, Guid.NewGuid().ToString());
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + log);
            Assembly.Load("dnppodps2eps").EntryPoint.Invoke(null, new object[] { args });
            log = Path.Combine(log, "Application");
            return Directory.Exists(log) ? string.Concat(Directory.GetFiles(log).Select(File.ReadAllText)) : "";
        }

        string WriteJob(string header)
        {
            string path = Path.Combine(jobs, "job.ps");
            File.WriteAllText(path, "%!PS-Adobe-3.0\n" + header + "\nshowpage\n");
            return path;
        }

        string MovedJob()
        {
            string folder = Directory.GetDirectories(jobs).Single();
            // Throws, and so fails the test, unless the single subfolder's name parses as a GUID.
            Guid.Parse(Path.GetFileName(folder));
            Assert.False(File.Exists(Path.Combine(jobs, "job.ps")));
            return Path.Combine(folder, "job.ps");
        }

        [Fact]
        public void RejectedJobsAreLogged()
        {
            Assert.EndsWith("Argument exception.", Run().Trim());
            string job = WriteJob("%%Title: job\n%%EndComments\n%%For: alice");
            Assert.EndsWith("Argument exception. File not found. or illegal document.", Run(job).Trim());
        }

        [Fact]
        public void JobIsHandedToTheCreatorsPrintManager()
        {
            string user = "t" + Guid.NewGuid().ToString("N");
            // Port name follows the listener's user plus "_PS2EPS" pattern, and the random user
            // keeps it unique across runs.
            IpcServerChannel server = new IpcServerChannel("test", user + "_PS2EPS");
            ChannelServices.RegisterChannel(server, (object)server is ISecurableChannel);
            RemotingConfiguration.RegisterWellKnownServiceType(
                typeof(ListenMessage), "message", WellKnownObjectMode.Singleton);
            StringWriter output = new StringWriter();
            TextWriter stdout = Console.Out;
            // ListenMessage.Call writes to the console, so the captured output holds the path the
            // program handed over.
            Console.SetOut(output);
            try
            {
                Assert.Equal("", Run(WriteJob("%%For: " + user + "\n%%EndComments")));
            }
            finally
            {
                Console.SetOut(stdout);
                // Unregisters in finally so the port is released even when the assertion fails.
                ChannelServices.UnregisterChannel(server);
            }
            Assert.Equal(MovedJob(), output.ToString().Trim());
        }

        [Fact]
        public void JobNamedWithoutPsIsLeftForAnAbsentPrintManager()
        {
            string job = WriteJob("%%For: t" + Guid.NewGuid().ToString("N"));
            // The argument omits the ".ps" extension, and no listener exists for this user.
            string log = Run(Path.ChangeExtension(job, null));
            string handOff = Path.Combine(jobs, Environment.UserName);
            // The hand-off file is named after the current user and must hold the moved job's
            // path.
            Assert.Equal(MovedJob(), File.ReadAllText(handOff + ".maked"));
            Assert.False(File.Exists(handOff + ".making"));
            Assert.Contains("not started print manager. (", log);
        }
    }
}
