// Stand-in for the print manager: it listens on the IPC port <user>_PS2EPS
// and prints each PostScript path it is handed.
using System;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Threading;

namespace ps2epsListener
{
    public class ListenMessage : MarshalByRefObject
    {
        public void Call(string psfile)
        {
            Console.WriteLine(psfile);
        }

        static void Main(string[] args)
        {
            string port = (args.Length > 0 ? args[0] : Environment.UserName) + "_PS2EPS";
            IpcServerChannel server = new IpcServerChannel(port);
            ChannelServices.RegisterChannel(server, (object)server is ISecurableChannel);
            RemotingConfiguration.RegisterWellKnownServiceType(
                typeof(ListenMessage), "message", WellKnownObjectMode.Singleton);
            Console.WriteLine("listening on " + port);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
