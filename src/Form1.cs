/*
 * Runs a tray-only Windows Forms app that reads account logins and channel names from appSettings,
 * then starts one background thread per account. Each thread builds a SimpleChat with the shared
 * key, connects, joins every configured channel, and loops forever. In that loop it reconnects and
 * rejoins when disconnected, or polls for input every 50 ms. The constructor starts threads one at
 * a time through the volatile Wait flag, and a shared lock serializes every Join call.
 */
using System;
using System.Runtime;
using System.Collections.Generic;
using System.Configuration;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using MinervaApi;
using System.Timers;
using System.Threading;

namespace MinervaPoints
{
    public class Form1 : Form
    {
        /// <summary>
        /// Filled by ReadAllConfigs with one entry per "pass" key; unlike channels, it is never
        /// cleared.
        /// </summary>
        private List<Client> ConnectionList = new List<Client>();
        List<string> channels = new List<string>() { };
        List<Thread> threads = new List<Thread>() { };
        /// <summary>
        /// Shared by all chat threads so only one Join runs at a time.
        /// </summary>
        System.Object Lock = new Object();
        string key = "YOUR_API_KEY";
        /// <summary>
        /// Set true by the constructor before each thread start and cleared by DoChat once its
        /// SimpleChat exists, so SimpleChat objects are constructed one after another.
        /// </summary>
        volatile bool Wait = false;
        Icon icon;
        NotifyIcon trayIcon;
        private IContainer components = null;
        
        public Form1()
        {
            InitializeComponent();

            //specify window state and properties
            WindowState = FormWindowState.Minimized;
            ShowInTaskbar = false;
            icon = new Icon("ChatBot.ico");
            //create icon for system tray
            trayIcon = new NotifyIcon();
            trayIcon.Icon = icon;
            trayIcon.Visible = true;
            MenuItem exit = new MenuItem("Exit");
            ContextMenu cm = new ContextMenu();
            cm.MenuItems.Add(exit);
            trayIcon.ContextMenu = cm;
            exit.Click += new EventHandler(ExitMenuItem_Click);
            //initial configs
            ReadAllConfigs();
            //run our threads
            for(int x = (ConnectionList.Count - 1); x >= 0 ; x--)
            {
                // Copying into a loop-local variable gives each lambda its own Client; accounts
                // are started from last to first.
                Client client = ConnectionList[x];
                Thread thread = new Thread(() => DoChat(client, channels));
                // Background threads don't keep the process alive, so closing the form ends the
                // endless DoChat loops.
                thread.IsBackground = true;
                threads.Add(thread);
                Wait = true;
                thread.Start();
                while(Wait) { Thread.Sleep(5); }
            }
        }

        private void ExitMenuItem_Click(object sender, EventArgs e)
        {
            // Removes the icon from the notification area at once instead of leaving it until the
            // process ends.
            trayIcon.Dispose();
            Close();
        }


        private void DoChat(Client client, List<string> Channels)
        {
            SimpleChat chat = new SimpleChat(key);
            // Releases the constructor's spin-wait, so this Connect can overlap with the next
            // thread's setup.
            Wait = false;
            chat.Connect(client.user, client.pass);

            //join listed channels
            lock (Lock)
            {
                chat.Join(Channels);
            }
            // Never exits; the thread stops only when the process does.
            while (true)
            {
                //check connection
                if (!chat.ircClient.Connected)
                {
                    //if dc, reconnect
                    if (chat.Reconnect(client.user, client.pass))
                    {
                        //join channels on reconnect
                        lock (Lock)
                        {
                            chat.Join(channels);
                        }
                    }
                }
                // Checked again so a failed reconnect skips receiving and retries on the next pass
                // without sleeping.
                if (chat.ircClient.Connected)
                {
                    chat.IrcTryReceive(false);
                    Thread.Sleep(50);
                }

            }
        }

        private void ReadAllConfigs()
        {
            try
            {
                channels.Clear();
                //get all user config keys in our config file
                var appSettings = ConfigurationManager.AppSettings;
                //null our "last" user
                string UserLast = null;

                // An empty appSettings section leaves both lists empty, so the constructor starts
                // no threads.
                if (appSettings.Count == 0)
                {
                    //no keys

                }
                else
                {
                    //some key/value pairs
                    foreach (var key in appSettings.AllKeys)
                    {
                        //key contains user
                        if (key.StartsWith("user"))
                        {
                            //store our user
                            UserLast = appSettings[key];
                        }
                        //key contains pass
                        else if (key.StartsWith("pass"))
                        {
                            //add our user and pass to connection list
                            ConnectionList.Add(new Client(UserLast, appSettings[key]));
                        }
                        else if (key.StartsWith("chan"))
                        {
                            //skip empty channel values
                            if (appSettings[key] != "")
                            {
                                //add channels to join
                                channels.Add(appSettings[key]);
                            }
                        }
                    }
                }
            }
            catch (ConfigurationErrorsException e)
            {
                //tell the user why no accounts were read
                MessageBox.Show(e.Message);
            }
            
        }

        protected override void Dispose(bool disposing)
        {
            // components is created in InitializeComponent, so it is only null if that never ran.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Text = "Form1";
        }

    }

    /// <summary>
    /// Holds one account's login exactly as read from the config, with no checks.
    /// </summary>
    public class Client
    {
        public string user { get; set; }
        public string pass { get; set; }

        //user class
        public Client(string User, string Pass)
        {
            user = User;
            pass = Pass;
        }
    }
}
