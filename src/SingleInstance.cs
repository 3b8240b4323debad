using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace PdfMnS
{
    /// <summary>
    /// 우클릭 워커의 첫 인스턴스. 모드마다 루프백 포트 하나를 잡은 프로세스가 첫 인스턴스이고,
    /// 나머지는 그 포트로 파일 경로를 한 줄씩 보낸다.
    /// </summary>
    internal static class SingleInstance
    {
        static int port;
        static TcpListener listener;

        public static void Init(string mode)
        {
            int h = 0;
            foreach (char c in Environment.UserName + "|" + mode) h = h * 31 + c;
            port = 47000 + (h & 0x7FF);
        }

        public static bool TryBecomePrimary()
        {
            try
            {
                listener = new TcpListener(IPAddress.Loopback, port);
                listener.Start();
                return true;
            }
            catch (SocketException) { return false; }
        }

        /// <summary>
        /// 받은 경로마다 action을 부른 스레드의 동기화 문맥(UI 스레드)에서 실행한다.
        /// </summary>
        public static void Listen(Action<string> action)
        {
            SynchronizationContext ui = SynchronizationContext.Current ?? new SynchronizationContext();
            new Thread(() =>
            {
                while (true)
                {
                    try
                    {
                        using (TcpClient c = listener.AcceptTcpClient())
                        using (var r = new StreamReader(c.GetStream(), Encoding.UTF8))
                        {
                            string path = r.ReadLine();
                            if (path != null) ui.Post(_ => action(path), null);
                            c.GetStream().WriteByte(1);
                            // 보낸 쪽이 먼저 끊게 기다린다: 먼저 끊은 쪽에 TIME_WAIT가 남아 이 포트를 다시 못 잡는다.
                            c.ReceiveTimeout = 5000;
                            c.GetStream().ReadByte();
                        }
                    }
                    catch (SocketException) { return; }
                    catch (IOException) { }
                }
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// 첫 인스턴스가 받았다고 답하면 true.
        /// </summary>
        public static bool SendToPrimary(string path)
        {
            try
            {
                using (var c = new TcpClient())
                {
                    c.Connect(IPAddress.Loopback, port);
                    NetworkStream s = c.GetStream();
                    byte[] line = Encoding.UTF8.GetBytes(Path.GetFullPath(path) + "\n");
                    s.Write(line, 0, line.Length);
                    return s.ReadByte() == 1;
                }
            }
            catch { return false; }
        }
    }
}
