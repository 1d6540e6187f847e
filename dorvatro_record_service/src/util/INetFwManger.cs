using System;
using NetFwTypeLib;

namespace com.milefen.dorvatro.util
{
    /// <summary>
    /// Opens a port in the Windows firewall through HNetCfg.FwMgr. The interfaces of
    /// NetFwTypeLib.cs do not declare every vtable slot, so the COM objects are used by late
    /// binding. Where the COM types do not exist (not Windows: GetTypeFromProgID throws) the step
    /// is logged and skipped.
    /// </summary>
    public class INetFwManger
    {
        public static void NetFwAddPorts(string name, int port, string protocol)
        {
            try
            {
                Type mgrType = Type.GetTypeFromProgID("HNetCfg.FwMgr");
                Type portType = Type.GetTypeFromProgID("HNetCfg.FWOpenPort");
                dynamic mgr = Activator.CreateInstance(mgrType);
                dynamic openPort = Activator.CreateInstance(portType);
                openPort.Name = name;
                openPort.Port = port;
                openPort.Protocol = (int)("UDP".Equals(protocol, StringComparison.OrdinalIgnoreCase) ? NET_FW_IP_PROTOCOL_.NET_FW_IP_PROTOCOL_UDP : NET_FW_IP_PROTOCOL_.NET_FW_IP_PROTOCOL_TCP);
                openPort.Scope = (int)NET_FW_SCOPE_.NET_FW_SCOPE_ALL;
                openPort.Enabled = true;
                mgr.LocalPolicy.CurrentProfile.GloballyOpenPorts.Add(openPort);
                LogUtil.Info("NetFwAddPorts " + name + " " + port + " " + protocol + " ok");
            }
            catch (Exception e)
            {
                LogUtil.Error("NetFwAddPorts " + name + " " + port + " " + protocol + " skipped", e);
            }
        }
    }
}
