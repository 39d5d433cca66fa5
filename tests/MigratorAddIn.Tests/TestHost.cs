using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Windows.Forms;
using CloudServer;
using MigratorAddIn.Forms;
using Siemens.Engineering;
using Siemens.Engineering.AddIn.Menu;
using Siemens.Engineering.HW.Features;
using Siemens.Engineering.SW;
using Siemens.Engineering.SW.Blocks;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MigratorAddIn.Tests
{
    /// <summary>
    /// Plays TIA Portal's part for a test, as the host example does: a project folder written by
    /// the test, opened into the stand-in TiaPortal, the add-in built through AddInProvider, a
    /// temporary user-data folder and the cloud stand-in on 127.0.0.1.
    /// </summary>
    internal sealed class TestHost : IDisposable
    {
        private static CloudStandIn s_cloud;

        public readonly string Root;
        public readonly string UserData;
        public readonly TiaPortal Portal = new TiaPortal();

        public TestHost()
        {
            Root = Path.Combine(Path.GetTempPath(), "migrtest_" + Guid.NewGuid().ToString("N"));
            UserData = Path.Combine(Root, "userdata");
            Directory.CreateDirectory(UserData);
            // Mono resolves the application-data folder from XDG_CONFIG_HOME.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", UserData);
        }

        public static CloudStandIn Cloud
        {
            get
            {
                if (s_cloud == null)
                {
                    s_cloud = new CloudStandIn(FreePort());
                    s_cloud.Start();
                    Environment.SetEnvironmentVariable("MIGRATOR_CLOUD_URL", s_cloud.BaseUrl);
                }
                return s_cloud;
            }
        }

        public string AppFolder => Path.Combine(UserData, "Galvovo", "LAD2SCL");

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>Writes a block file into a group folder of a project under Root.</summary>
        public string Block(string project, string group, string type, string name, int number,
            string language, bool consistent = true)
        {
            string dir = Path.Combine(Root, project, group);
            Directory.CreateDirectory(dir);
            string path = Path.Combine(dir, name + ".xml");
            File.WriteAllText(path,
                "<?xml version=\"1.0\" encoding=\"utf-8\"?><Document><SW.Blocks." + type + " ID=\"0\"><AttributeList>" +
                "<Name>" + name + "</Name><Number>" + number + "</Number><ProgrammingLanguage>" + language +
                "</ProgrammingLanguage>" + (consistent ? "" : "<IsConsistent>false</IsConsistent>") +
                "</AttributeList></SW.Blocks." + type + "></Document>");
            return path;
        }

        public Project Open(string project)
        {
            return Portal.Projects.Open(new DirectoryInfo(Path.Combine(Root, project)));
        }

        public static PlcSoftware Plc(Project project, string device)
        {
            var item = project.Devices.First(d => d.Name == device).DeviceItems.First();
            return (PlcSoftware)item.GetService<SoftwareContainer>().Software;
        }

        public static PlcBlock FindBlock(PlcBlockGroup group, string name)
        {
            return group.Blocks.FirstOrDefault(b => b.Name == name)
                ?? group.Groups.Select(g => FindBlock(g, name)).FirstOrDefault(b => b != null);
        }

        /// <summary>The add-in's item of that name, built as the host builds the submenu.</summary>
        public ActionItem Item(string name)
        {
            var provider = new AddInProvider(Portal);
            ContextMenuAddIn addIn = provider.ContextMenuAddIns().Single();
            return addIn.BuildMenu().Items.First(i => i.DisplayName == name);
        }

        /// <summary>Marks the order that an open payment dialog polls as paid, on the order stand-in.</summary>
        public static void PayFor(WeChatPaymentForm payment)
        {
            var pollUrl = (string)typeof(WeChatPaymentForm)
                .GetField("_pollUrl", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(payment);
            using (var http = new HttpClient())
                http.PostAsync(pollUrl + "/test-mark-paid", new StringContent("")).Result.EnsureSuccessStatusCode();
        }

        public void Dispose()
        {
            Portal.Dispose();
            try { Directory.Delete(Root, true); } catch { }
        }
    }

    /// <summary>
    /// Answers the add-in's dialogs as a person would: a WinForms timer on the test's thread finds
    /// each newly opened form and hands it to the test's script, which fills it, clicks or closes it.
    /// </summary>
    internal sealed class Dialogs : IDisposable
    {
        private readonly Timer _timer = new Timer { Interval = 150 };
        private readonly HashSet<Form> _seen = new HashSet<Form>();
        private readonly Func<Form, bool> _script;

        /// <summary>Captions and texts of the forms seen, in order.</summary>
        public readonly List<string> Seen = new List<string>();

        /// <param name="script">Returns false to leave the form open and see it again next tick.</param>
        public Dialogs(Func<Form, bool> script)
        {
            _script = script;
            _timer.Tick += (s, e) => Tick();
            _timer.Start();
        }

        private void Tick()
        {
            foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
            {
                // The add-in's invisible owner windows are passed over.
                if (_seen.Contains(form) || !form.Visible || form.Opacity == 0)
                    continue;
                string text = Text(form);
                if (_script(form))
                {
                    _seen.Add(form);
                    Seen.Add(text);
                }
            }
        }

        /// <summary>The form's caption and every text it shows (a message box's message included).</summary>
        public static string Text(Form form)
        {
            var parts = new List<string> { form.Text };
            var message = form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
            if (message != null)
                parts.Add((string)message.GetValue(form));
            parts.AddRange(All(form).Select(c => c.Text));
            return string.Join(" | ", parts.Where(t => !string.IsNullOrEmpty(t)));
        }

        public static IEnumerable<Control> All(Control parent)
        {
            foreach (Control c in parent.Controls)
            {
                yield return c;
                foreach (var child in All(c))
                    yield return child;
            }
        }

        /// <summary>Clicks after the current tick returns, so a dialog that the click opens runs its own loop.</summary>
        public static void Click(Form form, string buttonText)
        {
            var button = All(form).OfType<Button>().First(b => b.Text == buttonText);
            form.BeginInvoke(new Action(button.PerformClick));
        }

        public void Dispose()
        {
            _timer.Stop();
            _timer.Dispose();
        }
    }
}
