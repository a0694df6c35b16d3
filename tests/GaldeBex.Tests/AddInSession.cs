using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using GaldeBex;
using Microsoft.Office.Core;
using Microsoft.Office.Tools.Outlook;
using Xunit;
using Outlook = Microsoft.Office.Interop.Outlook;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GaldeBex.Tests
{
    /// <summary>
    /// One test's world: the server stand-in in-process with the seed and the licence set, a
    /// fresh stand-in Outlook, the add-in's settings file reset, and the add-in loaded the way
    /// the example host loads it. Modal windows are answered through <see cref="Answer"/>.
    /// </summary>
    public sealed class AddInSession : IDisposable
    {
        public readonly HdxServer.Server Server = new HdxServer.Server();
        public readonly Outlook.Application Outlook = new Outlook.Application();
        public ThisAddIn AddIn;
        /// <summary>The text of every message box shown, in order.</summary>
        public readonly List<string> Messages = new List<string>();

        private readonly Queue<Func<Form, bool>> _answers = new Queue<Func<Form, bool>>();
        private readonly HashSet<Form> _seen = new HashSet<Form>();
        private readonly System.Windows.Forms.Timer _modalTimer = new System.Windows.Forms.Timer();

        public AddInSession(bool start = true, params string[] settings)
        {
            foreach (Type type in typeof(ThisAddIn).Assembly.GetTypes().Where(t => !t.IsGenericTypeDefinition))
            {
                ResetStatics(type);
            }
            Server.Licence = "1";
            Server.Start(0);
            // .NET Framework lets a process open any number of connections to a loopback host
            // (ServicePoint.LoopbackConnectionLimit); Mono allows 2 and holds each until its
            // response is disposed, so a query sent from inside a reply's callback would wait forever.
            System.Net.ServicePointManager.FindServicePoint(new Uri(Server.Url)).ConnectionLimit = int.MaxValue;
            Server.Execute(File.ReadAllText(Path.Combine(Root, "stubs/HdxServer/seed.sql")));

            string configFile = AppDomain.CurrentDomain.SetupInformation.ConfigurationFile;
            File.Copy(Path.Combine(Path.GetDirectoryName(configFile), "app.config.orig"), configFile, true);
            SetSettings("URL", Server.Url, "username", "demo", "password", "demo", "DownloadAppointment", "false", "DownloadContact", "false");
            SetSettings(settings);

            _modalTimer.Interval = 50;
            _modalTimer.Tick += (sender, e) => AnswerOpenForms();
            _modalTimer.Start();
            if (start)
            {
                Start();
            }
        }

        public static string Root
        {
            get
            {
                string dir = AppDomain.CurrentDomain.BaseDirectory;
                while (!File.Exists(Path.Combine(dir, "GaldeBex.sln")))
                {
                    dir = Path.GetDirectoryName(dir);
                }
                return dir;
            }
        }

        public void Start()
        {
            AddIn = new ThisAddIn(new Factory(Outlook), null);
            AddIn.RunStartup();
        }

        /// <summary>Writes name/value pairs to the add-in's settings file.</summary>
        public static void SetSettings(params string[] pairs)
        {
            Configuration config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            for (int i = 0; i < pairs.Length; i += 2)
            {
                config.AppSettings.Settings[pairs[i]].Value = pairs[i + 1];
            }
            config.Save(ConfigurationSaveMode.Modified);
            Reload();
        }

        /// <summary>
        /// Mono's ConfigurationManager keeps the file it read first (RefreshSection does not read
        /// it again as .NET does), and System.Web, once used, puts in a configuration system that
        /// does not read a test assembly's file; a fresh client one reads the file again.
        /// </summary>
        public static void Reload()
        {
            System.Web.HttpUtility.UrlEncode("a b");
            typeof(ConfigurationManager).GetField("configSystem", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null,
                Activator.CreateInstance(typeof(ConfigurationManager).Assembly.GetType("System.Configuration.ClientConfigurationSystem"), true));
        }

        public static string Setting(string name)
        {
            return ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None).AppSettings.Settings[name].Value;
        }

        /// <summary>Static state is per Outlook process; each test is a new process.</summary>
        private static void ResetStatics(Type type)
        {
            foreach (FieldInfo field in type.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
            {
                if (!field.IsLiteral && !field.IsInitOnly)
                {
                    field.SetValue(null, field.FieldType.IsValueType ? Activator.CreateInstance(field.FieldType) : null);
                }
            }
            if (type.TypeInitializer != null)
            {
                type.TypeInitializer.Invoke(null, null);
            }
        }

        #region Acting as the user

        public Outlook.Explorer Explorer { get { return Outlook.ActiveExplorer(); } }

        public Outlook.MAPIFolder Folder(Outlook.OlDefaultFolders folder)
        {
            return Outlook.Session.GetDefaultFolder(folder);
        }

        public CommandBarControl Toolbar(int index)
        {
            return Explorer.CommandBars["MilaNix"].Controls[index];
        }

        /// <summary>Types into the toolbar's matter box, as Enter does.</summary>
        public void SearchMatter(string text)
        {
            CommandBarComboBox box = (CommandBarComboBox)Toolbar(2);
            box.Text = text;
            box.Execute();
        }

        public void Click(int toolbarIndex)
        {
            ((CommandBarButton)Toolbar(toolbarIndex)).Execute();
        }

        public void Select(Outlook.MAPIFolder folder, params object[] items)
        {
            Explorer.CurrentFolder = folder;
            Explorer.ClearSelection();
            foreach (object item in items)
            {
                Explorer.AddToSelection(item);
            }
        }

        public Outlook.MailItem ReceiveMail(string subject, string from = "client@example.com", string body = "<p>Hello</p>")
        {
            Outlook.MailItem mail = (Outlook.MailItem)Outlook.CreateItem(Microsoft.Office.Interop.Outlook.OlItemType.olMailItem);
            mail.Subject = subject;
            mail.SenderName = "Client";
            mail.SenderEmailAddress = from;
            mail.HTMLBody = body;
            mail.Recipients.Add("user@example.com");
            Outlook.DeliverMail(mail);
            return mail;
        }

        /// <summary>
        /// Queues an answer for the next window that opens: it gets the form and returns true
        /// once it has answered it.
        /// </summary>
        public void Answer(Func<Form, bool> answer)
        {
            _answers.Enqueue(answer);
        }

        /// <summary>Answers the next message box with the given button.</summary>
        public void Answer(DialogResult result)
        {
            Answer(form => { form.DialogResult = result; return true; });
        }

        private void AnswerOpenForms()
        {
            foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
            {
                if (!form.Visible || _seen.Contains(form))
                {
                    continue;
                }
                if (form.GetType().Name == "MessageBoxForm")
                {
                    FieldInfo text = form.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic);
                    Messages.Add(text == null ? form.Text : (string)text.GetValue(form));
                }
                if (_answers.Count > 0 && _answers.Peek()(form))
                {
                    _answers.Dequeue();
                    _seen.Add(form);
                }
                else if (form.Modal)
                {
                    // An unexpected modal window is closed, so no test waits on a person.
                    _seen.Add(form);
                    form.DialogResult = DialogResult.Cancel;
                }
                else
                {
                    _seen.Add(form);
                }
            }
        }

        /// <summary>Runs the message loop until the condition holds or the time is up.</summary>
        public static bool Pump(Func<bool> until, int milliseconds = 10000)
        {
            DateTime end = DateTime.Now.AddMilliseconds(milliseconds);
            while (!until() && DateTime.Now < end)
            {
                Application.DoEvents();
                Thread.Sleep(20);
            }
            return until();
        }

        /// <summary>
        /// One run of the periodic synchronisation. SyncTask's timer ticks every
        /// DownloadAppointmentCycle minutes, too long for a test, so its Tick handler is invoked
        /// once as the timer would; then the loop runs until the sync window has hidden itself.
        /// </summary>
        public bool SyncTick()
        {
            Form task = (Form)typeof(ThisAddIn).GetField("_syncTask", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
            task.GetType().GetMethod("timerSync_Tick", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(task, new object[] { task, EventArgs.Empty });
            return task.Visible && Pump(() => !task.Visible, 20000);
        }

        public static T Find<T>(Form form, string name) where T : Control
        {
            return (T)form.Controls.Find(name, true)[0];
        }

        #endregion

        public void Dispose()
        {
            _modalTimer.Stop();
            _modalTimer.Dispose();
            foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
            {
                form.Dispose();
            }
            try
            {
                if (AddIn != null)
                {
                    AddIn.RunShutdown();
                }
            }
            finally
            {
                Server.Dispose();
            }
        }
    }
}
