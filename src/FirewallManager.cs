/*
 * Manages Windows Firewall inbound rules through the HNetCfg COM policy objects, so devices on the
 * local subnet can reach the receiver over TCP and mDNS over UDP. Inspect reads every rule,
 * matches the expected ones by a name derived from the executable path, and turns the active
 * network profile and policy lock state into a FirewallState. Configure and Remove share
 * ModifyRules, which deletes the executable's inbound rules with netsh and then over COM before
 * adding fresh ones. RequestConfiguration relaunches the executable elevated with a flag and
 * reports its exit code. Every COM object created or enumerated is released in a finally block.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace PresenterWin;

public static class FirewallManager
{
    /// <summary>
    /// Protocol numbers follow IANA: 6 is TCP and 17 is UDP.
    /// </summary>
    public static IReadOnlyList<FirewallRuleDefinition> Definitions { get; } =
    [
        new("PreGuru Receiver - Remote Control", "Allows PreGuru remote control from devices on the local private network.", 6, SlideServer.Port),
        new("PreGuru Receiver - Device Discovery", "Allows PreGuru device discovery (mDNS) on the local private network.", 17, MdnsResponder.MdnsPort)
    ];

    /// <summary>
    /// These are bit flags, so CurrentProfileTypes can report several active profiles at once.
    /// </summary>
    const int ProfileDomain = 0x1;
    const int ProfilePrivate = 0x2;
    const int ProfilePublic = 0x4;
    const int DirectionInbound = 1;
    const int ActionAllow = 1;
    /// <summary>
    /// Any other modify state is treated as policy overriding local rules.
    /// </summary>
    const int ModifyStateOk = 0;

    /// <summary>
    /// Because the path is uppercased before hashing, paths differing only in letter case give the
    /// same names.
    /// </summary>
    public static IReadOnlyList<string> RuleNamesFor(string executablePath)
        => Definitions.Select(d => OwnedRuleName(d, executablePath)).ToArray();

    public static FirewallCheck Inspect(string? executablePath = null)
    {
        object? policy = null;
        try
        {
            policy = CreateCom("HNetCfg.FwPolicy2");
            var exe = NormalizePath(executablePath ?? Application.ExecutablePath);
            // Keys are per-executable owned names, so rules created for another install path are
            // not counted.
            var expected = Definitions.ToDictionary(d => OwnedRuleName(d, exe), d => d, StringComparer.OrdinalIgnoreCase);
            var found = expected.Keys.ToDictionary(name => name, _ => false, StringComparer.OrdinalIgnoreCase);
            // An enabled inbound non-allow rule for this executable keeps the result from being
            // Ready even when all expected rules exist.
            var unsafeOwnedRule = false;

            foreach (dynamic rule in (System.Collections.IEnumerable)((dynamic)policy).Rules)
            {
                // A rule whose properties throw is skipped rather than failing the whole
                // inspection.
                try
                {
                    string name = rule.Name ?? "";
                    string ruleExe = NormalizePath(rule.ApplicationName as string ?? "");
                    if (string.Equals(ruleExe, exe, StringComparison.OrdinalIgnoreCase) &&
                        (rule.Enabled) &&
                        ((int)rule.Direction) == DirectionInbound &&
                        ((int)rule.Action) != ActionAllow)
                    {
                        unsafeOwnedRule = true;
                    }
                    // If several rules share an expected name, the last one enumerated decides the
                    // result.
                    if (found.ContainsKey(name))
                        found[name] = RuleMatches(rule, expected[name], exe);
                }
                catch { }
                finally { Release(rule); }
            }

            // Order matters: public-only and domain-only networks are reported before rules are
            // considered. For example 0x4 gives PublicNetwork, while 0x6 passes both checks
            // because the private bit is set.
            int profileTypes = (int)((dynamic)policy).CurrentProfileTypes;
            if ((profileTypes & ProfilePrivate) == 0 && (profileTypes & ProfilePublic) != 0)
                return new(FirewallState.PublicNetwork);
            if ((profileTypes & ProfilePrivate) == 0 && (profileTypes & ProfileDomain) != 0)
                return new(FirewallState.ManagedNetwork);
            if (!unsafeOwnedRule && found.Values.All(v => v))
                return new(FirewallState.Ready);

            // Rules are missing or wrong here; whether adding them would help depends on whether
            // local policy changes take effect.
            int modifyState = (int)((dynamic)policy).LocalPolicyModifyState;
            return modifyState == ModifyStateOk ? new(FirewallState.RulesMissing) : new(FirewallState.ManagedNetwork);
        }
        catch (Exception ex)
        {
            // This includes the case where the COM component is not registered.
            return new(FirewallState.Unavailable, ex.Message);
        }
        finally { Release(policy); }
    }

    public static FirewallElevationResult RequestConfiguration()
    {
        try
        {
            var startInfo = new ProcessStartInfo
            {
                FileName = Application.ExecutablePath,
                Arguments = "--configure-firewall",
                UseShellExecute = true,
                Verb = "runas",
                WorkingDirectory = AppContext.BaseDirectory,
                WindowStyle = ProcessWindowStyle.Hidden
            };
            // Using the runas verb with shell execute raises the UAC elevation prompt.
            using var process = Process.Start(startInfo);
            if (process is null) return new(false, false, "Process could not be started.");
            process.WaitForExit();
            return process.ExitCode == 0 ? new(true, false) : new(false, false, $"Exit code: {process.ExitCode}");
        }
        catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            // Win32 error 1223 is ERROR_CANCELLED, raised when the user declines the prompt; the
            // second flag marks that cancellation.
            return new(false, true);
        }
        catch (Exception ex)
        {
            return new(false, false, ex.Message);
        }
    }

    public static bool Configure(string? executablePath = null)
        => ModifyRules(true, executablePath ?? Application.ExecutablePath);

    public static bool Remove(string? executablePath = null)
        => ModifyRules(false, executablePath ?? Application.ExecutablePath);

    static bool ModifyRules(bool add, string executablePath)
    {
        object? policy = null;
        try
        {
            // The netsh pass runs first; if it cannot start, nothing is changed over COM.
            if (!DeleteInboundRulesForExecutable(executablePath))
                return false;
            policy = CreateCom("HNetCfg.FwPolicy2");
            dynamic rules = ((dynamic)policy).Rules;
            // Old rules are removed even when adding, so rerunning Configure replaces rules
            // instead of duplicating them.
            RemoveOwnedRules(rules, executablePath);
            if (!add) return true;

            foreach (var def in Definitions)
            {
                object? rule = CreateCom("HNetCfg.FWRule");
                try
                {
                    dynamic r = rule;
                    r.Name = OwnedRuleName(def, executablePath);
                    r.Description = def.Description;
                    r.ApplicationName = Path.GetFullPath(executablePath);
                    r.Protocol = def.Protocol;
                    r.LocalPorts = def.LocalPort.ToString();
                    // LocalSubnet limits remote addresses to the machine's own subnets;
                    // RuleMatches requires this value.
                    r.RemoteAddresses = "LocalSubnet";
                    r.Direction = DirectionInbound;
                    r.Enabled = true;
                    r.Grouping = "PreGuru Receiver";
                    // Only the private profile is enabled, which is the bit RuleMatches checks.
                    r.Profiles = ProfilePrivate;
                    r.Action = ActionAllow;
                    r.EdgeTraversal = false;
                    rules.Add(r);
                }
                finally { Release(rule); }
            }
            return true;
        }
        catch
        {
            // A failure partway through the loop can leave some definitions added and others not.
            return false;
        }
        finally { Release(policy); }
    }

    static bool DeleteInboundRulesForExecutable(string executablePath)
    {
        try
        {
            var startInfo = new ProcessStartInfo
            {
                FileName = Path.Combine(Environment.SystemDirectory, "netsh.exe"),
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden
            };
            startInfo.ArgumentList.Add("advfirewall");
            startInfo.ArgumentList.Add("firewall");
            startInfo.ArgumentList.Add("delete");
            startInfo.ArgumentList.Add("rule");
            startInfo.ArgumentList.Add("name=all");
            startInfo.ArgumentList.Add("dir=in");
            // The full path is passed so netsh matches rules whose program is this executable.
            startInfo.ArgumentList.Add("program=" + Path.GetFullPath(executablePath));
            using var process = Process.Start(startInfo);
            if (process is null) return false;
            process.WaitForExit();
            return true; // 該当する規則が 1 つも無くても netsh は 0 以外で終わる。消し残しは COM の側で消す
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Names are collected first and removed after enumeration, so the collection is not changed
    /// while it is being iterated. The list starts with the owned names, so they are removed even
    /// if their application path no longer matches; duplicate names only cause ignored errors.
    /// </summary>
    static void RemoveOwnedRules(dynamic rules, string executablePath)
    {
        string exe = NormalizePath(executablePath);
        var names = Definitions.Select(d => OwnedRuleName(d, exe)).ToList();
        foreach (dynamic rule in (System.Collections.IEnumerable)rules)
        {
            try
            {
                string name = rule.Name ?? "";
                string app = NormalizePath(rule.ApplicationName as string ?? "");
                if (string.Equals(app, exe, StringComparison.OrdinalIgnoreCase) &&
                    (int)rule.Direction == DirectionInbound)
                    names.Add(name);
            }
            catch { }
            finally { Release(rule); }
        }
        foreach (string name in names)
            try { rules.Remove(name); } catch { }
    }

    static bool RuleMatches(dynamic rule, FirewallRuleDefinition expected, string executablePath)
    {
        string remote = rule.RemoteAddresses as string ?? "";
        var addresses = remote.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(a => a.Trim());
        return rule.Enabled &&
            ((int)rule.Direction) == DirectionInbound &&
            ((int)rule.Action) == ActionAllow &&
            (((int)rule.Profiles) & ProfilePrivate) != 0 &&
            ((int)rule.Protocol) == expected.Protocol &&
            string.Equals(rule.LocalPorts as string, expected.LocalPort.ToString(), StringComparison.Ordinal) &&
            string.Equals(NormalizePath(rule.ApplicationName as string ?? ""), executablePath, StringComparison.OrdinalIgnoreCase) &&
            addresses.Contains("LocalSubnet", StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The suffix is the first 8 hex characters of the SHA-256 of the uppercased normalized path,
    /// giving rule names unique to each install location.
    /// </summary>
    static string OwnedRuleName(FirewallRuleDefinition definition, string executablePath)
    {
        string normalized = NormalizePath(executablePath).ToUpperInvariant();
        string fingerprint = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(normalized))).Substring(0, 8);
        return definition.Name + " [" + fingerprint + "]";
    }

    static object CreateCom(string progId)
    {
        Type? type = Type.GetTypeFromProgID(progId);
        // A ProgID that is not registered raises PlatformNotSupportedException, which callers turn
        // into Unavailable or false.
        return Activator.CreateInstance(type ?? throw new PlatformNotSupportedException("COM component " + progId + " is unavailable.")) ?? throw new InvalidOperationException("COM component " + progId + " could not be created.");
    }

    static string NormalizePath(string path)
    {
        // Blank input becomes empty; if GetFullPath rejects the path, the trimmed, unquoted text
        // is returned as is.
        if (string.IsNullOrWhiteSpace(path)) return "";
        try { return Path.GetFullPath(path.Trim().Trim('"')); }
        catch { return path.Trim().Trim('"'); }
    }

    static void Release(object? value)
    {
        // FinalReleaseComObject drops every runtime reference to the COM object; non-COM values
        // and release errors are ignored.
        try { if (value is not null && Marshal.IsComObject(value)) Marshal.FinalReleaseComObject(value); }
        catch { }
    }
}
