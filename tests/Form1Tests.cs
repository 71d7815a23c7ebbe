/*
 * Tests Form1 against a loopback listener on the IRC port, which stands in for the chat server.
 * Each test builds a form, then accepts its two connections and records the sign-in lines each one
 * sends. The listener and the accepted accounts are static, so they last across tests. The tray
 * icon is read from Form1's private trayIcon field by reflection.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using MinervaPoints;
using Xunit;

public class Form1Tests
{
    // plays the chat server; earlier tests' accounts stay connected, so each accept is a new sign-in
    static TcpListener server = Listen();
    static List<Account> signedIn = new List<Account>();

    class Account
    {
        public TcpClient Client;
        public StreamReader Reader;
        public string Lines;
    }

    static TcpListener Listen()
    {
        TcpListener listener = new TcpListener(IPAddress.Loopback, 6667);
        listener.Start();
        return listener;
    }

    // accepts the next connection and reads its PASS, NICK and JOIN lines
    static Account SignIn()
    {
        Task<TcpClient> accept = server.AcceptTcpClientAsync();
        // Fails the test instead of hanging if no connection arrives within ten seconds.
        Assert.True(accept.Wait(10000));
        Account account = new Account { Client = accept.Result };
        account.Client.ReceiveTimeout = 10000;
        account.Reader = new StreamReader(account.Client.GetStream());
        // Four lines per account are PASS, NICK and one JOIN for each of two channels, e.g. PASS
        // oauth:a|NICK alice|JOIN #one|JOIN #two.
        account.Lines = string.Join("|", Enumerable.Range(0, 4).Select(x => account.Reader.ReadLine()));
        signedIn.Add(account);
        return account;
    }

    // starts the program as Program does and takes both accounts' sign-ins
    static Form1 Open(out Account[] accounts)
    {
        Form1 form = new Form1();
        accounts = new[] { SignIn(), SignIn() };
        return form;
    }

    static NotifyIcon Tray(Form1 form)
    {
        return (NotifyIcon)typeof(Form1).GetField("trayIcon", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
    }

    [Fact]
    public void StartsMinimizedInTrayWithExitMenu()
    {
        Form1 form = Open(out _);
        Assert.Equal(FormWindowState.Minimized, form.WindowState);
        Assert.False(form.ShowInTaskbar);
        Assert.True(Tray(form).Visible);
        Assert.Equal("Exit", Tray(form).ContextMenu.MenuItems[0].Text);
    }

    [Fact]
    public void SignsEveryAccountIntoEachNonEmptyChannel()
    {
        Open(out Account[] accounts);
        // The order of the two accepts isn't fixed, so sorting makes the check independent of
        // which account signs in first.
        Assert.Equal(new[] { "PASS oauth:a|NICK alice|JOIN #one|JOIN #two", "PASS oauth:b|NICK bob|JOIN #one|JOIN #two" },
            accounts.Select(a => a.Lines).OrderBy(l => l));
    }

    [Fact]
    public void AnswersPingSentWithTheWelcome()
    {
        Open(out Account[] accounts);
        // The welcome and the PING arrive in one write, so the reply shows that one read is split
        // into lines and the second line is answered.
        byte[] welcome = Encoding.ASCII.GetBytes(":tmi.twitch.tv 001 alice :Welcome\r\nPING :tmi.twitch.tv\r\n");
        accounts[0].Client.GetStream().Write(welcome, 0, welcome.Length);
        Assert.Equal("PONG :tmi.twitch.tv", accounts[0].Reader.ReadLine());
    }

    [Fact]
    public void SignsInAndRejoinsAfterADrop()
    {
        Open(out Account[] accounts);
        accounts[0].Client.Close();
        // Closing the server side makes the client's read return zero, and the next connection is
        // expected to repeat the same sign-in lines.
        Assert.Equal(accounts[0].Lines, SignIn().Lines);
    }

    [Fact]
    public void ExitFromTrayDisposesTrayIconAndClosesForm()
    {
        Form1 form = Open(out _);
        bool trayDisposed = false;
        Tray(form).Disposed += (sender, e) => trayDisposed = true;
        Tray(form).ContextMenu.MenuItems[0].PerformClick();
        Assert.True(trayDisposed);
        Assert.True(form.IsDisposed);
    }
}
