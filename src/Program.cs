/*
 * Opens or closes Windows Firewall access for one application from the command line. "add" takes a
 * rule name, program path, protocol (tcp, udp or both) and local port, and creates or updates one
 * rule per protocol through the HNetCfg.FwPolicy2 COM policy object. "remove" takes a program path
 * and deletes every rule whose application path matches it. Argument errors and COM exceptions go
 * to the Application event log, not the console. Each operation creates its own policy object, so
 * no state is shared between calls.
 */
using System;
using System.Diagnostics;
using NetFwTypeLib;

namespace fwhole
{
    class Program
    {
        static void Main(string[] args)
        {
            // Only 2 or 5 arguments get past this check. The count is checked again for each
            // command, so "add" with 2 arguments or "remove" with 5 still logs an error.
            if (args.Length == 2 || args.Length == 5)
            {
                if (args[0] == "add")
                {
                    if (args.Length == 5)
                    {
                        // "both" runs both branches and yields two rules with the same name, one
                        // per protocol. Any other protocol word matches neither branch, so nothing
                        // happens and nothing is logged.
                        if (args[3] == "tcp" || args[3] == "both")
                            AddHoleToFirewall(args[1], args[2],
                                              NET_FW_IP_PROTOCOL_.NET_FW_IP_PROTOCOL_TCP, args[4]);
                        if (args[3] == "udp" || args[3] == "both")
                            AddHoleToFirewall(args[1], args[2],
                              NET_FW_IP_PROTOCOL_.NET_FW_IP_PROTOCOL_UDP, args[4]);
                    }
                    else
                        WriteEventLog("Invalid number of arguments.");
                }
                else
                    if (args[0] == "remove")
                    {
                        if (args.Length == 2)
                            RemoveFirewallEntry(args[1]);
                        else
                            WriteEventLog("Invalid number of arguments.");
                    }
                    else
                        WriteEventLog("Invalid argument - first one must be add or remove.");
            }
            else
                WriteEventLog("Invalid number of arguments.");
        }

        /// <summary>
        /// Reuses the first rule with the same program path and protocol, else creates a new one.
        /// Name, port and profiles are overwritten either way, so running again with port 8080
        /// after port 80 changes the existing rule instead of adding a second.
        /// </summary>
        private static void AddHoleToFirewall(string strAppname, string strPath,
          NET_FW_IP_PROTOCOL_ lProt, string strPort)
        {
            INetFwPolicy2 fwPolicy;

            fwPolicy = (INetFwPolicy2)Activator.CreateInstance(
                        Type.GetTypeFromProgID("HNetCfg.FwPolicy2"));

            INetFwRule rule = null;
            bool ruleFound = false;

            try
            {
                foreach (INetFwRule tmpRule in fwPolicy.Rules)
                    if (tmpRule.ApplicationName == strPath &&
                        tmpRule.Protocol == (int)lProt)
                    {
                        rule = tmpRule;
                        ruleFound = true;
                        break;
                    }

                // The new rule is added to the policy only after all its properties are set.
                if (rule == null)
                    rule = (INetFwRule)Activator.CreateInstance(
                         Type.GetTypeFromProgID("HNetCfg.FwRule"));

                //  Apply settings to firewall
                rule.Name = strAppname;
                rule.ApplicationName = strPath;
                rule.Protocol = (int)lProt;
                rule.LocalPorts = strPort;
                // The profile bitmask is taken from the profiles active when this runs, so the
                // rule does not apply to profiles that were inactive then.
                rule.Profiles = fwPolicy.CurrentProfileTypes;
                rule.Enabled = true;

                //  Add the rule if it doesn't yet exist
                if (!ruleFound)
                    fwPolicy.Rules.Add(rule);
            }
            catch (Exception e)
            {
                WriteEventLog("Setting rule failed: " + e.ToString());
            }
        }

        private static void RemoveFirewallEntry(string strPath)
        {
            try
            {
                INetFwPolicy2 fwPolicy;

                fwPolicy = (INetFwPolicy2)Activator.CreateInstance(
                            Type.GetTypeFromProgID("HNetCfg.FwPolicy2"));

                bool again = true;
                // Each removal breaks out of the enumeration and starts a new pass, so the
                // collection is never changed while it is being walked. The loop ends after a full
                // pass finds no match.
                while (again)
                {
                    again = false;
                    foreach (INetFwRule tmpRule in fwPolicy.Rules)
                    {
                        // The path match is exact, case-sensitive string equality.
                        if (tmpRule.ApplicationName == strPath)
                        {
                            again = true;
                            // Other applications' rules may share the name: a unique one first makes
                            // Remove take this rule alone.
                            tmpRule.Name = Guid.NewGuid().ToString();
                            fwPolicy.Rules.Remove(tmpRule.Name);
                            break;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                WriteEventLog("Removing rule failed: " + e.ToString());
            }
        }
	
        /// <summary>
        /// Every message is logged as an Error entry. The event source is registered on first use.
        /// </summary>
        private static void WriteEventLog(string strLog)
        {

            string source = "solvirex Setup";
            string eventLog = "Application";
            if (!EventLog.SourceExists(source))
                EventLog.CreateEventSource(source, eventLog);
            EventLog.WriteEntry(source, strLog, EventLogEntryType.Error);    
        }
    }
}
