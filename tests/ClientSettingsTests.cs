/*
 * Checks display settings and server connection handling against fresh copies of the template
 * client and a loopback listener. The display tests read system.cfg back through the template's
 * byte flip and expect either every change or none. The connection tests pin down how probing,
 * argument rewriting and saving treat hosts, ports and the -ip and -port options.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Xunit;

namespace Cylerio.Tests {
    public class DisplaySettingsTests {
        static readonly Encoding Latin1 = Encoding.GetEncoding(28591);
        static string[] SystemLines(string root) {
            // Latin-1 maps each byte to one char, so XOR with 0xFF undoes the flip exactly. Lines
            // starting with -- form the unflipped header.
            return Latin1.GetString(Client.Bytes(root, "system.cfg")).Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries)
                .Select(x => x.StartsWith("--") ? x : new string(x.Select(c => (char)(c ^ 0xFF)).ToArray())).ToArray();
        }

        [Fact]
        public void FullscreenTakesTheNativeResolution() {
            string root = Client.Make();
            // The variable is cleared in finally so later tests never see it. The test expects
            // GetNativeResolution to report 2560 by 1440 from it.
            Environment.SetEnvironmentVariable("CYLERIO_DISPLAY", "2560x1440");
            int width, height;
            try { DisplaySettings.GetNativeResolution(out width, out height); }
            finally { Environment.SetEnvironmentVariable("CYLERIO_DISPLAY", null); }
            DisplaySettings.Apply(root, width, height);
            // Existing keys keep their places with new values, and the three fullscreen keys the
            // template lacks are appended after s_Volume.
            Assert.Equal(new[] { "-- [System-Configuration Ver1.0]", "r_Width = \"2560\"", "r_Height = \"1440\"", "r_Fullscreen = \"1\"", "s_Volume = \"80\"",
                "r_PseudoFullscreen = \"0\"", "r_FullScreenHeight = \"1440\"", "r_FullScreenWidth = \"2560\"" }, SystemLines(root));
            Assert.Equal("FULLSCREEN = \"1\"\r\nFULLSCREEN_WIDTH = \"2560\"\r\nFULLSCREEN_HEIGHT = \"1440\"\r\nTEXTURE_QUALITY = \"2\"\r\nWINDOWFULLSCREEN = \"0\"\r\n",
                Client.Text(root, "SystemOptionGraphics.cfg"));
        }

        [Fact]
        public void ApplyRefusesASystemFileWithoutItsHeaderAndChangesNeither() {
            string root = Client.Make();
            Client.Write(root, "system.cfg", "r_Width = \"1024\"\r\n");
            string graphics = Client.Text(root, "SystemOptionGraphics.cfg");
            Assert.Throws<InvalidDataException>(() => DisplaySettings.Apply(root, 1920, 1080));
            Assert.Equal("r_Width = \"1024\"\r\n", Client.Text(root, "system.cfg"));
            Assert.Equal(graphics, Client.Text(root, "SystemOptionGraphics.cfg"));
        }
    }

    public class ServerConnectionTests {
        [Fact]
        public void ProbeReachesOnlyAListeningServer() {
            // Port 0 lets the system pick a free port, which is read back from LocalEndpoint.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            Assert.True(ServerConnection.Probe("127.0.0.1", port, 2000));
            listener.Stop();
            // After Stop the same port refuses connections, so Probe returns false. A URL given as
            // a host throws instead of returning false.
            Assert.False(ServerConnection.Probe("127.0.0.1", port, 2000));
            Assert.Throws<InvalidDataException>(() => ServerConnection.Probe("http://host/", port, 2000));
        }

        [Fact]
        public void ResolveClientArgumentsPutsTheAddressIntoIp() {
            Assert.Equal("-x -ip:127.0.0.2 -port:1", ServerConnection.ResolveClientArguments("-x -IP:old.invalid -port:1", "127.0.0.2"));
            Assert.Equal("-ip:127.0.0.1", ServerConnection.ResolveClientArguments("-ip:old.invalid", "localhost"));
            Assert.Equal("-noweb", ServerConnection.ResolveClientArguments("-noweb", "localhost"));
        }

        [Fact]
        public void SaveReplacesIpAndPortAndRefusesABadServer() {
            string root = Client.Make(), path = Launcher.ConnectionPath(root);
            Client.Write(root, "Mods/Launcher/connection.json", "{\"Arguments\":\"-cc:1 -IP:old.invalid -Port:1 -noweb\",\"Other\":2}");
            ServerConnection.Save(path, "127.0.0.1", 2107);
            // Existing -ip and -port options, in any case, are removed and appended at the end,
            // and the Other key is kept.
            Assert.Equal("{\"Arguments\":\"-cc:1 -noweb -ip:127.0.0.1 -port:2107\",\"Other\":2}", File.ReadAllText(path));
            Assert.Throws<InvalidDataException>(() => ServerConnection.Save(path, "http://server/", 2107));
            Assert.Throws<InvalidDataException>(() => ServerConnection.Save(path, "127.0.0.1", 70000));
            // Refused saves leave no extra file whose name starts with connection.json, and the
            // last good port is still in place.
            Assert.Single(Directory.GetFiles(Path.GetDirectoryName(path), "connection.json*"));
            Assert.Contains("-port:2107", File.ReadAllText(path));
            // A host typed with a leading space is saved trimmed, and a later save still replaces it.
            ServerConnection.Save(path, " 127.0.0.2", 2108);
            ServerConnection.Save(path, "127.0.0.3", 2109);
            Assert.Equal("{\"Arguments\":\"-cc:1 -noweb -ip:127.0.0.3 -port:2109\",\"Other\":2}", File.ReadAllText(path));
        }
    }
}
