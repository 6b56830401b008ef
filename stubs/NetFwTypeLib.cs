// Stand-in for Windows Firewall's COM API (NetFwTypeLib, HNetCfg.FwPolicy2 and HNetCfg.FwRule),
// built into fwhole only off Windows, where neither the firewall nor COM can be had. The rules are
// one store for the machine: a text file, one rule a line, tab-separated fields Name,
// ApplicationName, Protocol, LocalPorts, Profiles, Enabled. Its path is NETFW_RULES, else
// firewall-rules.txt in the working directory. It is read once per process and written back when
// the process exits.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

// Mono has no COM activation: this class, found before System.Type, hands Program.cs the stand-in
// class whose ProgId matches, or null.
static class Type
{
    public static System.Type GetTypeFromProgID(string progID)
    {
        return typeof(Type).Assembly.GetTypes().FirstOrDefault(t =>
            t.GetCustomAttributes(typeof(ProgIdAttribute), false)
             .Any(a => ((ProgIdAttribute)a).Value == progID));
    }
}

namespace NetFwTypeLib
{
    public enum NET_FW_IP_PROTOCOL_
    {
        NET_FW_IP_PROTOCOL_TCP = 6,
        NET_FW_IP_PROTOCOL_UDP = 17
    }

    public interface INetFwRule
    {
        string Name { get; set; }
        string ApplicationName { get; set; }
        int Protocol { get; set; }
        string LocalPorts { get; set; }
        int Profiles { get; set; }
        bool Enabled { get; set; }
    }

    public interface INetFwRules : IEnumerable
    {
        void Add(INetFwRule rule);
        void Remove(string name);
    }

    public interface INetFwPolicy2
    {
        INetFwRules Rules { get; }
        int CurrentProfileTypes { get; }
    }

    [ProgId("HNetCfg.FwRule")]
    public class FwRule : INetFwRule
    {
        public string Name { get; set; }
        public string ApplicationName { get; set; }
        public int Protocol { get; set; }
        public string LocalPorts { get; set; }
        public int Profiles { get; set; }
        public bool Enabled { get; set; }
    }

    [ProgId("HNetCfg.FwPolicy2")]
    public class FwPolicy2 : INetFwPolicy2
    {
        public INetFwRules Rules
        {
            get { return FwRules.Machine; }
        }

        // A plain stand-in for the network's state: the private profile (2) is always the active one.
        public int CurrentProfileTypes
        {
            get { return 2; }
        }
    }

    class FwRules : INetFwRules
    {
        public static readonly FwRules Machine = new FwRules(
            Environment.GetEnvironmentVariable("NETFW_RULES") ?? "firewall-rules.txt");

        private readonly List<INetFwRule> rules = new List<INetFwRule>();

        private FwRules(string path)
        {
            if (File.Exists(path))
                foreach (string line in File.ReadAllLines(path))
                {
                    string[] fields = line.Split('\t');
                    rules.Add(new FwRule
                    {
                        Name = fields[0],
                        ApplicationName = fields[1],
                        Protocol = int.Parse(fields[2]),
                        LocalPorts = fields[3],
                        Profiles = int.Parse(fields[4]),
                        Enabled = bool.Parse(fields[5])
                    });
                }
            AppDomain.CurrentDomain.ProcessExit += (sender, e) => File.WriteAllLines(path,
                rules.Select(r => string.Join("\t", r.Name, r.ApplicationName, r.Protocol,
                                              r.LocalPorts, r.Profiles, r.Enabled)));
        }

        public void Add(INetFwRule rule)
        {
            rules.Add(rule);
        }

        public void Remove(string name)
        {
            rules.Remove(rules.FirstOrDefault(r => r.Name == name));
        }

        public IEnumerator GetEnumerator()
        {
            return rules.GetEnumerator();
        }
    }
}
