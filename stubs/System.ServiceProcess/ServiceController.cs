// Stand-in for System.ServiceProcess.ServiceController (the Windows Service Control Manager),
// built off Windows, where Mono throws NotImplementedException from every ServiceController member.
// Only the members that SolriTor calls. The services it knows are the ones mono-service hosts on
// this machine: a service runs while a process's command line holds mono-service.exe and <name>.exe.
// It cannot start or continue a service.
using System.IO;
using System.Threading;

namespace System.ServiceProcess
{
    public class ServiceController : System.ComponentModel.Component
    {
        private string name;

        public ServiceController(string name)
        {
            this.name = name;
        }

        /// <summary>
        /// An unknown service reads as Stopped here, where .NET throws InvalidOperationException.
        /// </summary>
        public ServiceControllerStatus Status
        {
            get
            {
                foreach (string dir in Directory.GetDirectories("/proc"))
                {
                    string[] args;
                    try
                    {
                        args = File.ReadAllText(Path.Combine(dir, "cmdline")).Split('\0');
                    }
                    catch (Exception)
                    {
                        continue;
                    }
                    bool host = false;
                    bool service = false;
                    foreach (string arg in args)
                    {
                        host |= arg.EndsWith("mono-service.exe");
                        service |= Path.GetFileName(arg) == name + ".exe";
                    }
                    if (host && service)
                    {
                        return ServiceControllerStatus.Running;
                    }
                }
                return ServiceControllerStatus.Stopped;
            }
        }

        public void Start()
        {
            throw new InvalidOperationException("cannot start service " + name + " on this host");
        }

        public void Continue()
        {
            throw new InvalidOperationException("cannot continue service " + name + " on this host");
        }

        /// <summary>
        /// Returns quietly at the deadline, where .NET throws
        /// System.ServiceProcess.TimeoutException.
        /// </summary>
        public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
        {
            DateTime deadline = DateTime.Now + timeout;
            while (Status != desiredStatus && DateTime.Now < deadline)
            {
                Thread.Sleep(250);
            }
        }
    }
}
