// Telnet part of the camera stand-in: listens at each camera's address on --telnet-port, offers a
// few options (IAC WILL SGA, IAC DO NAWS) and answers the client's per RFC 854 (WONT/DONT to what
// it does not support), asks "login: " and "Password: " and checks both against --user and
// --password, then answers each command line from a tiny shell: "echo" prints its arguments,
// anything else is "<cmd>: not found". Lines may end in CR NUL, CR LF, CR or LF.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace CameraStandIn
{
    public class CameraTelnet
    {
        private const byte IAC = 255, DONT = 254, DO = 253, WONT = 252, WILL = 251, SB = 250, SE = 240;
        private const byte SGA = 3, TTYPE = 24, NAWS = 31, LINEMODE = 34;
        private static readonly byte[] s_serverOptions = { SGA };                 // answered with WILL
        private static readonly byte[] s_clientOptions = { TTYPE, NAWS, LINEMODE }; // answered with DO

        private readonly CameraStandIn m_standIn;
        private readonly Camera m_camera;
        private readonly TcpListener m_listener;

        public CameraTelnet(CameraStandIn standIn, Camera camera)
        {
            m_standIn = standIn;
            m_camera = camera;
            m_listener = new TcpListener(camera.Address, standIn.TelnetPort);
        }

        public string Prompt
        {
            get { return m_camera.ModelName + "> "; }
        }

        public Action Start()
        {
            m_listener.Start();
            new Thread(Accept) { IsBackground = true }.Start();
            return () => m_listener.Stop();
        }

        private void Accept()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = m_listener.AcceptTcpClient();
                }
                catch (Exception)
                {
                    return; // stopped
                }
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }

        private void Serve(TcpClient client)
        {
            using (client)
            {
                try
                {
                    new Session(this, client.GetStream()).Run();
                }
                catch (Exception)
                {
                    // the client went away
                }
            }
        }

        /// <summary>One client connection: option negotiation, login and the shell.</summary>
        private class Session
        {
            private readonly CameraTelnet m_owner;
            private readonly NetworkStream m_stream;
            private readonly HashSet<int> m_offered = new HashSet<int>(); // (verb << 8) | option
            private bool m_lastWasCr;

            public Session(CameraTelnet owner, NetworkStream stream)
            {
                m_owner = owner;
                m_stream = stream;
            }

            public void Run()
            {
                Offer(WILL, SGA);
                Offer(DO, NAWS);
                Write("Camera " + m_owner.m_camera.ModelName + " (" + m_owner.m_camera.Address + ") telnet service\r\n");
                while (true)
                {
                    Write("login: ");
                    string user = ReadLine();
                    Write("Password: ");
                    string password = ReadLine();
                    if (user == m_owner.m_standIn.User && password == m_owner.m_standIn.Password)
                    {
                        break;
                    }
                    Write("\r\nLogin incorrect\r\n");
                }
                Write("\r\nWelcome, " + m_owner.m_standIn.User + ".\r\n" + m_owner.Prompt);
                while (true)
                {
                    string line = ReadLine().Trim();
                    Write(Execute(line) + m_owner.Prompt);
                }
            }

            private static string Execute(string line)
            {
                if (0 == line.Length)
                {
                    return "";
                }
                string[] words = line.Split(new[] { ' ' }, 2);
                if ("echo" == words[0])
                {
                    return (words.Length > 1 ? words[1] : "") + "\r\n";
                }
                return words[0] + ": not found\r\n";
            }

            private void Write(string text)
            {
                byte[] data = Encoding.ASCII.GetBytes(text);
                m_stream.Write(data, 0, data.Length);
            }

            private void Offer(byte verb, byte option)
            {
                m_offered.Add((verb << 8) | option);
                m_stream.Write(new[] { IAC, verb, option }, 0, 3);
            }

            private int ReadByte()
            {
                int b = m_stream.ReadByte();
                if (0 > b)
                {
                    throw new EndOfStreamException();
                }
                return b;
            }

            // Reads one line of text, handling the telnet commands met on the way.
            private string ReadLine()
            {
                StringBuilder line = new StringBuilder();
                while (true)
                {
                    int b = ReadByte();
                    if (IAC == b)
                    {
                        if (Command())
                        {
                            line.Append((char)IAC);
                        }
                        continue;
                    }
                    bool afterCr = m_lastWasCr;
                    m_lastWasCr = '\r' == b;
                    if ('\r' == b)
                    {
                        return line.ToString();
                    }
                    if (afterCr && ('\n' == b || 0 == b))
                    {
                        continue;
                    }
                    if ('\n' == b)
                    {
                        return line.ToString();
                    }
                    line.Append((char)b);
                }
            }

            // Handles what follows an IAC; returns true for an escaped 255 data byte.
            private bool Command()
            {
                int cmd = ReadByte();
                if (IAC == cmd)
                {
                    return true;
                }
                if (SB == cmd)
                {
                    int prev = 0;
                    while (true)
                    {
                        int b = ReadByte();
                        if (IAC == prev && SE == b)
                        {
                            return false;
                        }
                        prev = (IAC == prev) ? 0 : b;
                    }
                }
                if (WILL > cmd)
                {
                    return false; // a command without an option (NOP, GA, ...) or a stray byte
                }
                byte option = (byte)ReadByte();
                // the answer to an offer of ours: DO/DONT answers WILL, WILL/WONT answers DO
                int offer = (((DO == cmd || DONT == cmd) ? WILL : DO) << 8) | option;
                if (m_offered.Remove(offer))
                {
                    return false;
                }
                byte answer;
                if (WILL == cmd)
                {
                    answer = (0 <= Array.IndexOf(s_clientOptions, option)) ? DO : DONT;
                }
                else if (DO == cmd)
                {
                    answer = (0 <= Array.IndexOf(s_serverOptions, option)) ? WILL : WONT;
                }
                else
                {
                    return false; // a refusal changes nothing here, so it is not answered
                }
                m_stream.Write(new[] { IAC, answer, option }, 0, 3);
                return false;
            }
        }

        private class EndOfStreamException : Exception { }
    }
}
