/*
 * Checks and rewrites a game client's login server settings and finds the client's main window.
 * ServerConnection validates a host, probes a TCP port with a bounded wait, and rewrites -ip:
 * tokens in an argument string with a resolved IPv4 address. It also saves host and port into the
 * Arguments entry of a JSON config by writing a temporary file and swapping it in. ClientWindow
 * walks the top-level windows to find the one a given process owns with a specific window class.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace Cylerio {
public static class ServerConnection {
    /// <summary>
    /// Returns true only when a TCP connect completes within the timeout. A refused, failed or
    /// timed-out connect returns false instead of throwing, while out-of-range arguments or an
    /// invalid host still throw.
    /// </summary>
    public static bool Probe(string host, int port, int timeoutMilliseconds) {
        host = ValidateHost(host);
        if (port < 1 || port > 65535) throw new ArgumentOutOfRangeException("port");
        if (timeoutMilliseconds < 1 || timeoutMilliseconds > 10000)
            throw new ArgumentOutOfRangeException("timeoutMilliseconds");

        try {
            using (var client = new TcpClient()) {
                IAsyncResult pending = client.BeginConnect(host, port, null, null);
                try {
                    // On timeout the connect is still pending; disposing the client at the end of
                    // the using block ends it, and the finally block closes the wait handle on
                    // every path.
                    if (!pending.AsyncWaitHandle.WaitOne(timeoutMilliseconds))
                        return false;
                    // EndConnect rethrows the connect's error, for example a refused connection as
                    // a SocketException, which the handlers below turn into false.
                    client.EndConnect(pending);
                    return client.Connected;
                } finally {
                    pending.AsyncWaitHandle.Close();
                }
            }
        } catch (SocketException) {
            return false;
        } catch (ObjectDisposedException) {
            return false;
        } catch (InvalidOperationException) {
            return false;
        }
    }

    public static string ResolveClientArguments(string arguments, string host) {
        host = ValidateHost(host);
        if (arguments == null) throw new ArgumentNullException("arguments");

        string address = host;
        IPAddress numeric;
        // Brackets are stripped so "[::1]" parses as an IPv6 literal. Any IP literal is kept as
        // given, and only hostnames go to DNS, where the first IPv4 result wins.
        if (!IPAddress.TryParse(host.Trim('[', ']'), out numeric)) {
            IPAddress ipv4 = null;
            foreach (IPAddress candidate in Dns.GetHostAddresses(host)) {
                if (candidate.AddressFamily == AddressFamily.InterNetwork) {
                    ipv4 = candidate;
                    break;
                }
            }
            if (ipv4 == null) throw new InvalidDataException("The login hostname has no IPv4 address: " + host);
            address = ipv4.ToString();
        }

        // The prefix group puts back the start of the string or the whitespace matched before the
        // token, so the replacement never joins two tokens.
        return Regex.Replace(arguments,
            @"(?i)(?<prefix>^|\s)-ip:[^\s]+",
            "${prefix}-ip:" + address);
    }

    /// <summary>
    /// Returns the trimmed host. It rejects empty values, values longer than 253 characters, and
    /// anything Uri.CheckHostName cannot classify, such as "host:7000" or a URL.
    /// </summary>
    public static string ValidateHost(string value) {
        value = (value ?? "").Trim();
        if (value.Length == 0 || value.Length > 253 ||
            Uri.CheckHostName(value.Trim('[', ']')) == UriHostNameType.Unknown)
            throw new InvalidDataException("Enter a server IP address or hostname, without a port or URL.");
        return value;
    }

    public static void Save(string path, string host, int port) {
        host = ValidateHost(host);
        if (port < 1 || port > 65535)
            throw new InvalidDataException("Login port must be between 1 and 65535.");

        JavaScriptSerializer serializer = new JavaScriptSerializer();
        Dictionary<string, object> config = serializer.Deserialize<Dictionary<string, object>>(
            File.ReadAllText(path));
        // Throws KeyNotFoundException if the config has no Arguments entry.
        string args = Convert.ToString(config["Arguments"]);
        // Removes every existing -ip: and -port: token along with its leading whitespace, and then
        // appends fresh ones. Unlike ResolveClientArguments, the hostname is stored unresolved.
        args = Regex.Replace(args,
            @"(?i)(?:^|\s)-ip:[^\s]+|(?:^|\s)-port:[^\s]+", "").Trim();
        config["Arguments"] = args + " -ip:" + host + " -port:" + port;

        // The temporary file sits beside the target so File.Replace can swap it in. If writing or
        // replacing fails, the finally block deletes the leftover temporary file.
        string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try {
            File.WriteAllText(temp, serializer.Serialize(config), new UTF8Encoding(false));
            File.Replace(temp, path, null);
        } finally {
            if (File.Exists(temp)) File.Delete(temp);
        }
    }
}

internal static class ClientWindow {
    private delegate bool EnumCallback(IntPtr window, IntPtr ignored);

    [DllImport("user32.dll")]
    private static extern bool EnumWindows(EnumCallback callback, IntPtr parameter);

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(IntPtr window, out uint pid);

    [DllImport("user32.dll", CharSet=CharSet.Unicode)]
    private static extern int GetClassName(IntPtr window, StringBuilder name, int count);

    [DllImport("user32.dll")]
    internal static extern bool IsWindowVisible(IntPtr window);

    /// <summary>
    /// Returns the first window whose owner pid and class name both match, or IntPtr.Zero if there
    /// is none. Returning false from the callback stops the enumeration early.
    /// </summary>
    internal static IntPtr Find(int processId) {
        IntPtr found = IntPtr.Zero;
        EnumWindows(delegate(IntPtr window, IntPtr ignored) {
            uint pid;
            GetWindowThreadProcessId(window, out pid);
            if ((int)pid != processId) return true;
            var name = new StringBuilder(64);
            GetClassName(window, name, 64);
            if (name.ToString() != "AIONClientWndClass1.0") return true;
            found = window;
            return false;
        }, IntPtr.Zero);
        return found;
    }
}
}
