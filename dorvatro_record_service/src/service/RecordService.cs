/*
 * Runs as a service whose start builds a new ServiceControler and passes it the start notice, and
 * whose stop passes the stop notice to that same instance.
 */
using System.ServiceProcess;

namespace com.milefen.dorvatro.service
{
    /// <summary>
    /// The Windows service (mono-service on Linux): start and stop hand on to ServiceControler.
    /// </summary>
    public class RecordService : ServiceBase
    {
        private ServiceControler mServiceControler;

        public RecordService()
        {
            ServiceName = "dorvatro_record_service";
        }

        protected override void OnStart(string[] args)
        {
            mServiceControler = new ServiceControler();
            mServiceControler.onServiceStart();
        }

        protected override void OnStop()
        {
            mServiceControler.onServiceStop();
        }

        public static void Main(string[] args)
        {
            // log4net reads its settings from the application's XML configuration before
            // ServiceBase.Run, which blocks and only later triggers OnStart.
            log4net.Config.XmlConfigurator.Configure();
            ServiceBase.Run(new RecordService());
        }
    }
}
