using System;
using System.Collections.Generic;
using System.Configuration;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace MinervaApi
{
    // One account's IRC connection to the chat server named by the appSetting "server"
    public class SimpleChat
    {
        public TcpClient ircClient = new TcpClient();
        string key;
        byte[] bytes = new byte[4096];
        char[] chars = new char[Encoding.UTF8.GetMaxCharCount(4096)];
        Decoder decoder = Encoding.UTF8.GetDecoder();
        string pending = "";

        public SimpleChat(string key)
        {
            this.key = key;
        }

        public void Connect(string user, string pass)
        {
            try
            {
                ircClient.Connect(ConfigurationManager.AppSettings["server"], 6667);
            }
            catch (SocketException)
            {
                //server not reachable, DoChat retries through Reconnect
                Drop();
                return;
            }
            Send("PASS " + pass);
            Send("NICK " + user);
        }

        public void Join(List<string> channels)
        {
            foreach (string channel in channels)
            {
                Send("JOIN #" + channel);
            }
        }

        public void IrcTryReceive(bool wait)
        {
            try
            {
                //a closed connection also polls as readable, then reads nothing
                if (wait || ircClient.Client.Poll(0, SelectMode.SelectRead))
                {
                    int count = ircClient.GetStream().Read(bytes, 0, bytes.Length);
                    if (count == 0)
                    {
                        Drop();
                        return;
                    }
                    pending += new string(chars, 0, decoder.GetChars(bytes, 0, count, chars, 0));
                }
            }
            catch (Exception)
            {
                Drop();
                return;
            }
            //handle every whole line, keep a partial one for the next read
            int end;
            while ((end = pending.IndexOf('\n')) >= 0)
            {
                string line = pending.Substring(0, end).TrimEnd('\r');
                pending = pending.Substring(end + 1);
                if (line.StartsWith("PING "))
                {
                    Send("PONG " + line.Substring(5));
                }
            }
        }

        public bool Reconnect(string user, string pass)
        {
            Drop();
            //don't dial a server that is down in a tight loop
            Thread.Sleep(1000);
            Connect(user, pass);
            return ircClient.Connected;
        }

        private void Send(string line)
        {
            try
            {
                byte[] data = Encoding.UTF8.GetBytes(line + "\r\n");
                ircClient.GetStream().Write(data, 0, data.Length);
            }
            catch (Exception)
            {
                //not connected or the connection failed
                Drop();
            }
        }

        //a closed TcpClient throws on Connected, so a fresh one takes its place
        private void Drop()
        {
            ircClient.Close();
            ircClient = new TcpClient();
            pending = "";
            decoder.Reset();
        }
    }
}
