/*
 * Exchanges UTF-8 strings over TCP. The end of a message is marked by the peer closing its sending
 * side, not by a length prefix. Listen binds all IPv4 interfaces and serves one connection at a
 * time: it reads the request, calls the handler, writes the reply and closes. Send connects,
 * writes, shuts down its send direction so the server's read loop ends, then reads until the
 * server closes.
 */
using System;
using Microsoft.Win32;
using System.Text;
using System.Collections.Generic;
using Microsoft.Web.Administration;
using System.Web;
using System.Net;
using System.Net.Sockets;

namespace MibeLix
{
    public static class SocketApi
    {
        /// <summary>
        /// 启动监听
        /// </summary>
        /// <param name="port">端口</param>
        /// <param name="ResponseFunc">处理函数，传入字符串返回字符串</param>
        public static void Listen(int port, Func<string, string> ResponseFunc)
        {
            Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            IPEndPoint endpoint = new IPEndPoint(IPAddress.Any, port);
            //监听端口
            socket.Bind(endpoint);
            //参数表示阻塞队列中允许保持的请求数量
            socket.Listen(100);

            // The loop never exits, so Listen blocks its thread forever. Requests are handled one
            // after another, so a slow handler delays every later client.
            while (true)
            {
                //阻塞操作
                Socket tempSocket = socket.Accept();
                try
                {
                    string requestStr = Receive(tempSocket, 5000);

                    // After the reply is written, closing the socket in finally is what ends the
                    // client's read loop.
                    tempSocket.Send(encode.GetBytes(ResponseFunc(requestStr)));
                }
                catch (Exception)
                {
                    //单个请求失败不影响后续监听
                }
                finally
                {
                    DestroySocket(tempSocket);
                }
            }
        }

        /// <summary>
        /// 发送字符串
        /// </summary>
        /// <param name="host"></param>
        /// <param name="port"></param>
        /// <param name="data"></param>
        /// <returns></returns>
        public static string Send(string host,int port,string data)
        {
            string strResponse = string.Empty;
            Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            try
            {
                socket.Connect(host,port);
                socket.Send(encode.GetBytes(data));
                //发送完毕，对方读到结束
                socket.Shutdown(SocketShutdown.Send);
                // ReceiveTimeout applies to each Receive call, not to the total wait.
                strResponse = Receive(socket, 10000);
            }
            finally
            {
                DestroySocket(socket);
            }
            return strResponse;
        }

        private static string Receive(Socket socket,int timeout)
        {
            string strResponse = string.Empty;

            //设置阻塞时间
            socket.ReceiveTimeout = timeout;

            //收取字符串，直到对方关闭发送
            
            List<byte> received = new List<byte>();
            byte[] buffer = new byte[1024];
            int count = 0;
            try
            {
                // Receive returns 0 once the peer has shut down sending. A timeout or socket error
                // throws and is swallowed below, so whatever bytes arrived so far are still
                // returned, possibly as an empty string.
                while ((count = socket.Receive(buffer)) > 0)
                {
                    for (int j = 0; j < count; j++)
                    { received.Add(buffer[j]); }
                }
            }
            catch { 
            }
            if (received.Count > 0)
            {
                // All bytes are decoded at once, so a multi-byte UTF-8 character split across two
                // 1024-byte reads still decodes correctly.
                strResponse = encode.GetString(received.ToArray(), 0, received.Count);
            }
            return strResponse;
        }

        private static Encoding encode = Encoding.UTF8;

        private static void DestroySocket(Socket socket)
        {
            // Shutdown is only attempted on a connected socket, but Close always runs.
            if (socket.Connected)
            {
                //关闭Socket的接送和发送
                socket.Shutdown(SocketShutdown.Both);
            }
            //关闭Socket套接字
            socket.Close();
        }
    }
}
