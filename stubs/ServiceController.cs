// Stand-in for System.ServiceProcess.ServiceController off Windows, where no Service Control
// Manager runs. Its service database is the folder named by SCM_DIR (the current folder when it
// is unset): an installed service is a file named after the service, holding its status word.
using System;
using System.IO;
using System.Threading;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus
    {
        Stopped = 1,
        StartPending,
        StopPending,
        Running,
        ContinuePending,
        PausePending,
        Paused
    }

    public class ServiceController
    {
        string serviceName;
        string serviceFile;

        //like the real one, this looks nothing up
        public ServiceController(string name)
        {
            serviceName = name;
            serviceFile = Path.Combine(Environment.GetEnvironmentVariable("SCM_DIR") ?? ".", name);
        }

        public ServiceControllerStatus Status
        {
            get
            {
                if (!File.Exists(serviceFile))
                {
                    throw new InvalidOperationException("Service " + serviceName + " was not found on computer '.'.");
                }
                return (ServiceControllerStatus)Enum.Parse(typeof(ServiceControllerStatus), File.ReadAllText(serviceFile).Trim());
            }
        }

        public void Stop()
        {
            //Status throws when the service is not installed
            if (Status != ServiceControllerStatus.Stopped)
            {
                // Jumps straight to Stopped; on Windows, Stop only sends the request and the
                // service passes StopPending first.
                File.WriteAllText(serviceFile, "Stopped");
            }
        }

        public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
        {
            DateTime end = DateTime.Now + timeout;
            while (Status != desiredStatus)
            {
                if (DateTime.Now > end)
                {
                    throw new TimeoutException("Time out has expired and the operation has not been completed.");
                }
                Thread.Sleep(100);
            }
        }
    }
}
