/*
 * Checks at startup whether Windows Firewall inbound rules let the streaming UDP port and the web
 * TCP port reach this process. It adds an allow rule when one is missing and only reports block
 * rules it finds. EnsureInboundRules wraps Run, so any failure becomes a single log line. Run
 * reads the policy through late-bound COM, keeps the profiles that are current and have the
 * firewall enabled, and asks Scan, for each port and each of those profiles, whether a matching
 * enabled inbound rule allows, blocks or is absent. AddRule writes a replacement rule for a
 * missing port, and every COM object fetched is handed to Release in a finally block.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;

namespace ralneVel.Client.Core
{
    /// <summary>
    /// 启动时检查 Windows 防火墙入站规则：缺放行就给本程序补一条，
    /// 发现拦截规则只提示，不动别人的规则。
    /// </summary>
    internal static class FirewallCheck
    {
        /// <summary>
        /// Prefix of the names of rules this class creates, e.g. prefix plus "UDP 5000". AddRule
        /// removes any rule with the same name before adding, so repeated runs replace the rule
        /// instead of duplicating it.
        /// </summary>
        private const string RulePrefix = "智远拓屏 副屏服务";
        private const string GroupName = "智远拓屏";

        /// <summary>
        /// Values compared against the Direction, Action and Protocol properties read from rules. A
        /// rule whose protocol is ProtocolAny matches either port in Scan.
        /// </summary>
        private const int DirectionIn = 1;
        private const int ActionBlock = 0;
        private const int ActionAllow = 1;
        private const int ProtocolAny = 256;

        /// <summary>
        /// Results of Scan for one profile: no matching rule, a matching allow rule, or a
        /// qualifying block rule.
        /// </summary>
        private const int StateNone = 0;
        private const int StateAllow = 1;
        private const int StateBlock = 2;

        /// <summary>
        /// Written as the Profiles mask of added rules, so the rule applies under every profile bit
        /// and not just the currently active ones.
        /// </summary>
        private const int ProfileAll = int.MaxValue;

        /// <summary>
        /// ComGet serves both property reads and method calls (Get and Call), and ComSet serves
        /// property writes.
        /// </summary>
        private const BindingFlags ComGet = BindingFlags.Instance | BindingFlags.Public
                                          | BindingFlags.InvokeMethod | BindingFlags.GetProperty;
        private const BindingFlags ComSet = BindingFlags.Instance | BindingFlags.Public
                                          | BindingFlags.SetProperty;

        /// <summary>
        /// The bits are tested against the CurrentProfileTypes mask and each rule's Profiles mask.
        /// The names (domain, private, public network) only appear in log text.
        /// </summary>
        private static readonly Profile[] Profiles =
        {
            new Profile(1, "域网络"),
            new Profile(2, "专用网络"),
            new Profile(4, "公用网络"),
        };

        /// <summary>
        /// A null log becomes a no-op. Any exception from Run, including COM failures, is reduced
        /// to one "skipped" log line, so startup goes on.
        /// </summary>
        public static void EnsureInboundRules(Action<string> log, int streamPort, int webPort)
        {
            Action<string> write = log ?? (message => { });
            try
            {
                Run(write, streamPort, webPort);
            }
            catch (Exception ex)
            {
                write("防火墙自检跳过（" + ex.Message + "）");
            }
        }

        private static void Run(Action<string> log, int streamPort, int webPort)
        {
            // Create returns null when the ProgID is not registered, and then nothing else is
            // attempted.
            object policy = Create("HNetCfg.FwPolicy2");
            if (policy == null)
            {
                log("防火墙自检跳过：这台机器取不到 Windows 防火墙组件");
                return;
            }
            try
            {
                // CurrentProfileTypes is a bit mask. For example, 6 means private and public are
                // both current. A profile is kept only if its bit is set and FirewallEnabled, read
                // with that bit as argument, is true.
                int current = Convert.ToInt32(Get(policy, "CurrentProfileTypes"));
                var active = new List<Profile>();
                foreach (Profile profile in Profiles)
                {
                    if ((current & profile.Bit) != 0 &&
                        Convert.ToBoolean(Get(policy, "FirewallEnabled", profile.Bit)))
                        active.Add(profile);
                }
                // When no current profile has the firewall on, nothing can block the ports, so no
                // rules are scanned or added.
                if (active.Count == 0)
                {
                    log("防火墙自检通过：当前网络配置未启用防火墙");
                    return;
                }

                // The exe path serves two purposes: it matches program-specific rules in Scan, and
                // it becomes the ApplicationName of added rules.
                string exe = Process.GetCurrentProcess().MainModule.FileName;
                string profileNames = Join(active);
                var blocked = new List<string>();
                var failed = new List<string>();
                int added = 0;

                // 17 and 6 are the UDP and TCP protocol numbers, paired with the stream port and
                // the web port. PortNeed builds display names such as "TCP 8080" from them.
                var needs = new[]
                {
                    new PortNeed(17, streamPort, "UDP"),
                    new PortNeed(6, webPort, "TCP"),
                };
                foreach (PortNeed need in needs)
                {
                    bool missing = false;
                    bool isBlocked = false;
                    var why = new List<string>();
                    // For each active profile, an allow moves on, a block ends the loop for this
                    // port at once, and an absent rule marks the port missing but keeps going. A
                    // later profile can therefore still reveal a block, and a block anywhere
                    // outranks missing.
                    foreach (Profile profile in active)
                    {
                        int state = Scan(policy, profile.Bit, need, exe, why);
                        if (state == StateAllow) continue;
                        if (state == StateBlock)
                        {
                            isBlocked = true;
                            break;
                        }
                        missing = true;
                    }

                    // A blocked port is only reported and gets no new rule. The reasons Scan
                    // collected are appended in parentheses when there are any.
                    if (isBlocked)
                    {
                        string reasons = Join(why);
                        blocked.Add(reasons.Length == 0 ? need.Name : need.Name + "（" + reasons + "）");
                    }
                    else if (missing)
                    {
                        // One rule is added per port, not per profile, because the added rule
                        // covers all profiles. A single profile lacking an allow is enough to
                        // trigger it.
                        string name = RulePrefix + " " + need.Name;
                        try
                        {
                            // A failure for one port is recorded, and the other port is still
                            // processed.
                            AddRule(policy, name, need, exe);
                            added++;
                        }
                        catch (Exception ex)
                        {
                            failed.Add(name + "：" + ex.Message);
                        }
                    }
                }

                // The summary is picked in priority order: failures, then rules added, then all
                // clear. The block report below is independent and can be logged alongside the
                // first two.
                if (failed.Count > 0)
                    log("防火墙自检：补规则失败（" + Join(failed) + "），平板可能连不上，请手动放行本程序");
                else if (added > 0)
                    log("防火墙自检：已为本程序补 " + added + " 条入站放行规则（" + profileNames + "）；要是平板仍然连不上，把本程序重启一次");
                else if (blocked.Count == 0)
                    log("防火墙自检通过：入站规则已放行（" + profileNames + "）");

                if (blocked.Count > 0)
                    log("防火墙自检：发现拦截规则，平板会被静默挡住——" + Join(blocked) + "。这通常是安全软件或手动设置加的，请到「Windows 防火墙 → 高级设置」里自行处理");
            }
            finally
            {
                // The policy is released even when an exception escapes, before EnsureInboundRules
                // logs it.
                Release(policy);
            }
        }

        /// <summary>在某个网络配置下，这个端口是已放行、被拦截，还是没有规则。</summary>
        private static int Scan(object policy, int profileBit, PortNeed need, string exe, List<string> why)
        {
            // The rule collection is fetched fresh on every call and released at the end. Each
            // enumerated rule object is also released individually in the loop.
            object rules = Get(policy, "Rules");
            try
            {
                var items = rules as IEnumerable;
                // A collection that is not enumerable counts as having no rule.
                if (items == null) return StateNone;

                bool allowed = false;
                bool isBlocked = false;
                foreach (object rule in items)
                {
                    // A rule whose properties cannot be read is skipped by the empty catch rather
                    // than aborting the whole scan.
                    try
                    {
                        // Built-in system rules neither allow nor block here. Their name or
                        // grouping refers to FirewallAPI.dll resources.
                        if (IsBuiltInRule(rule)) continue;
                        if (Convert.ToInt32(Get(rule, "Direction")) != DirectionIn) continue;
                        if (!Convert.ToBoolean(Get(rule, "Enabled"))) continue;
                        if ((Convert.ToInt32(Get(rule, "Profiles")) & profileBit) == 0) continue;

                        int protocol = Convert.ToInt32(Get(rule, "Protocol"));
                        // A rule applies if it targets any protocol or exactly this port's
                        // protocol.
                        if (protocol != ProtocolAny && protocol != need.Protocol) continue;

                        string application = Get(rule, "ApplicationName") as string;
                        // A rule without an application applies to all programs. Otherwise it must
                        // name this exe, compared case-insensitively.
                        if (!string.IsNullOrEmpty(application) &&
                            !string.Equals(application, exe, StringComparison.OrdinalIgnoreCase)) continue;

                        string ports = Get(rule, "LocalPorts") as string;
                        // A null LocalPorts covers nothing here, while a blank string covers every
                        // port (see PortsCover).
                        if (!PortsCover(ports, need.Port)) continue;

                        // Scanning continues after a hit so that every block reason is collected.
                        // A block counts only when it names a program or lists explicit ports, so
                        // a block rule on all programs and any port is not counted.
                        int action = Convert.ToInt32(Get(rule, "Action"));
                        if (action == ActionAllow)
                        {
                            allowed = true;
                        }
                        else if (action == ActionBlock &&
                                 (!string.IsNullOrEmpty(application) || IsExplicitPort(ports)))
                        {
                            isBlocked = true;
                            why.Add(Describe(rule, ports, application));
                        }
                    }
                    catch (Exception) { }
                    finally
                    {
                        Release(rule);
                    }
                }

                // One qualifying block yields StateBlock for the profile even if an allow rule
                // also matched.
                if (isBlocked) return StateBlock;
                return allowed ? StateAllow : StateNone;
            }
            finally
            {
                Release(rules);
            }
        }

        /// <summary>
        /// Builds one reason for the block report from the rule name, its ports and its program. An
        /// unreadable or empty name becomes "unnamed rule", empty ports become "no port limit", and
        /// an empty program becomes "all programs".
        /// </summary>
        private static string Describe(object rule, string ports, string application)
        {
            string name;
            try { name = Get(rule, "Name") as string; }
            catch (Exception) { name = null; }
            if (string.IsNullOrEmpty(name)) name = "未命名规则";

            string portText = string.IsNullOrEmpty(ports) ? "不限端口" : ports;
            string appText = string.IsNullOrEmpty(application) ? "全部程序" : application;
            return name + "，端口 " + portText + "，程序 " + appText;
        }

        /// <summary>系统自带规则（名字或分组是资源 id）不算。</summary>
        private static bool IsBuiltInRule(object rule)
        {
            // A read failure counts as not built-in, so the rule is still considered. If its later
            // reads also fail, Scan's catch skips it.
            try
            {
                return IsResourceId(Get(rule, "Name") as string)
                    || IsResourceId(Get(rule, "Grouping") as string);
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static bool IsResourceId(string text)
        {
            // Matches "@FirewallAPI.dll" anywhere in the text, case-insensitively. Null or empty
            // text is not a resource id.
            return !string.IsNullOrEmpty(text)
                && text.IndexOf("@FirewallAPI.dll", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Explicit means non-null, non-blank and not the wildcard "*" or "Any": "80,443" is
        /// explicit, " * " is not. Unlike PortsCover, a blank string here does not count as
        /// explicit.
        /// </summary>
        private static bool IsExplicitPort(string ports)
        {
            if (ports == null) return false;
            string trimmed = ports.Trim();
            if (trimmed.Length == 0) return false;
            if (trimmed == "*") return false;
            return !string.Equals(trimmed, "Any", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Blank, "*" and "Any" cover every port. Otherwise the text is a comma list of single
        /// ports and inclusive from-to ranges, and unparseable items are skipped. For example,
        /// "5000-5010,8080" covers 5005 and 8080 but not 5011.
        /// </summary>
        private static bool PortsCover(string localPorts, int port)
        {
            if (localPorts == null) return false;
            string trimmed = localPorts.Trim();
            if (trimmed.Length == 0) return true;
            if (trimmed == "*") return true;
            if (string.Equals(trimmed, "Any", StringComparison.OrdinalIgnoreCase)) return true;

            foreach (string part in trimmed.Split(','))
            {
                string item = part.Trim();
                if (item.Length == 0) continue;

                int dash = item.IndexOf('-');
                if (dash < 0)
                {
                    int single;
                    if (int.TryParse(item, out single) && single == port) return true;
                }
                else
                {
                    int from, to;
                    if (int.TryParse(item.Substring(0, dash), out from) &&
                        int.TryParse(item.Substring(dash + 1), out to) &&
                        port >= from && port <= to)
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Any rule with the same name is removed first; errors are ignored, e.g. when no such rule
        /// exists. The new rule then replaces one left by an earlier run.
        /// </summary>
        private static void AddRule(object policy, string name, PortNeed need, string exe)
        {
            object rules = Get(policy, "Rules");
            object rule = null;
            try
            {
                try { Call(rules, "Remove", name); }
                catch (Exception) { }

                // The exception is caught by Run, which records the failure for this port and
                // keeps going.
                rule = Create("HNetCfg.FWRule");
                if (rule == null)
                    throw new InvalidOperationException("取不到 HNetCfg.FWRule 组件");

                Set(rule, "Name", name);
                Set(rule, "Description", "智远拓屏把画面推给平板/手机，需要这一条入站放行");
                // The rule is scoped to this exe and the single local port, allows any remote port
                // and any address, and is grouped under GroupName.
                Set(rule, "ApplicationName", exe);
                Set(rule, "Protocol", need.Protocol);
                Set(rule, "LocalPorts", need.Port.ToString());
                Set(rule, "RemotePorts", "*");
                Set(rule, "LocalAddresses", "*");
                Set(rule, "RemoteAddresses", "*");
                Set(rule, "Direction", DirectionIn);
                Set(rule, "Action", ActionAllow);
                Set(rule, "Enabled", true);
                Set(rule, "Profiles", ProfileAll);
                Set(rule, "Grouping", GroupName);
                // The rule is added to the policy only after all of its properties are set.
                Call(rules, "Add", rule);
            }
            finally
            {
                Release(rule);
                Release(rules);
            }
        }

        /// <summary>
        /// Creates a late-bound COM object from its ProgID, returning null when the ProgID is not
        /// registered.
        /// </summary>
        private static object Create(string progId)
        {
            Type type = Type.GetTypeFromProgID(progId);
            return type != null ? Activator.CreateInstance(type) : null;
        }

        /// <summary>
        /// Extra arguments are passed to indexed properties, as with FirewallEnabled(profile bit).
        /// </summary>
        private static object Get(object target, string name, params object[] args)
        {
            return target.GetType().InvokeMember(name, ComGet, null, target, args);
        }

        private static void Set(object target, string name, object value)
        {
            target.GetType().InvokeMember(name, ComSet, null, target, new[] { value });
        }

        private static object Call(object target, string name, params object[] args)
        {
            return target.GetType().InvokeMember(name, ComGet, null, target, args);
        }

        /// <summary>
        /// Null and non-COM objects are ignored. Release errors are swallowed so cleanup inside
        /// finally blocks never replaces the original outcome.
        /// </summary>
        private static void Release(object comObject)
        {
            if (comObject == null || !Marshal.IsComObject(comObject)) return;
            try { Marshal.ReleaseComObject(comObject); }
            catch (Exception) { }
        }

        /// <summary>
        /// Joins each item's ToString with the Chinese enumeration comma. Profile and PortNeed
        /// override ToString to return their display names.
        /// </summary>
        private static string Join<TItem>(IEnumerable<TItem> items)
        {
            var texts = new List<string>();
            foreach (TItem item in items)
                texts.Add(item.ToString());
            return string.Join("、", texts.ToArray());
        }

        private sealed class Profile
        {
            public readonly int Bit;
            public readonly string Name;

            public Profile(int bit, string name)
            {
                Bit = bit;
                Name = name;
            }

            public override string ToString()
            {
                return Name;
            }
        }

        /// <summary>
        /// One port to check or open: protocol number, port, and a display name such as "UDP 5000"
        /// used in rule names and messages.
        /// </summary>
        private sealed class PortNeed
        {
            public readonly int Protocol;
            public readonly int Port;
            public readonly string Name;

            public PortNeed(int protocol, int port, string protocolName)
            {
                Protocol = protocol;
                Port = port;
                Name = protocolName + " " + port;
            }

            public override string ToString()
            {
                return Name;
            }
        }
    }
}
