/*
 * Runs the program as a Windows service. The constructor creates the logger, sets the service name
 * and the accepted controls, and creates the CmdServer. OnStart starts that server, and OnStop
 * stops it and kills the Wi-Fi Direct helper. Main blocks in ServiceBase.Run until the service
 * ends, then kills the helper once more.
 */
using System;
using System.Diagnostics;
using System.ServiceProcess;

namespace SolriTor
{
    public class SolriTor : System.ServiceProcess.ServiceBase
    {
        private CmdServer cmdServer = null;
        public SolriTor()
        {
            loggers.loger.CreateInstance("SolriTor", System.IO.Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "Log"));
            loggers.loger.Instance.Info("SolriTor() Start");
            this.ServiceName = CmdServer.SERVICE_NAME;
            this.CanStop = true;
            this.CanShutdown = true;
            // Pause and continue are accepted, and since OnPause and OnContinue are not overridden
            // in this class, ServiceBase's default handlers run for them.
            this.CanPauseAndContinue = true;
            this.AutoLog = true;

            cmdServer = new CmdServer();

            loggers.loger.Instance.Info("SolriTor() End");
        }

        public static void Main()
        {
            loggers.loger.Instance.Debug("Main() Start");
            System.ServiceProcess.ServiceBase.Run(new SolriTor());

            ServiceUtil.DisableWifiDirect();
            loggers.loger.Instance.Debug("Main() End");
        }

        /// <summary>
        /// called when the service is started.
        /// </summary>
        /// <param name="args"></param>
        protected override void OnStart(string[] args)
        {
            cmdServer.Start();
            base.OnStart(args);
        }

        /// <summary>
        /// called when the service stop.
        /// </summary>
        protected override void OnStop()
        {
            loggers.loger.Instance.Info("service on stop reason:" + this.ExitCode.ToString());
            cmdServer.Stop();
            ServiceUtil.DisableWifiDirect();
            base.OnStop();
        }

        #region 组件设计器生成的代码

        /// <summary>
        /// 设计器支持所需的方法 - 不要
        /// 使用代码编辑器修改此方法的内容。
        /// </summary>
        private void InitializeComponent()
        {
            this.ServiceName = "SolriTor";
        }

        #endregion
    }
}
