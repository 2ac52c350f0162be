using System;
using System.Linq;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Instalador_de_Certificados
{
    // State object for receiving data from remote device.
    public class StateObject
    {
        // Client socket.
        public Socket workSocket = null;
        // Size of receive buffer.
        public const int BufferSize = 1024*10;
        // Receive buffer.
        public byte[] buffer = new byte[BufferSize];
        // Received data string.
        public StringBuilder sb = new StringBuilder();
    }

    /// <summary>
    /// Blocking wrapper over the async socket API. The events are static, so only one connection at
    /// a time should send or receive.
    /// </summary>
    public class AsynchronousClient
    {
        // ManualResetEvent instances signal completion.
        private static ManualResetEvent connectDone = new ManualResetEvent(false);
        private static ManualResetEvent sendDone = new ManualResetEvent(false);
        private static ManualResetEvent receiveDone = new ManualResetEvent(false);

        // The response from the remote device.
        public static string response = String.Empty;

        public Socket client;

        //establece la conexión 
        public bool StartClient(int port, string ip_server)
        {
            try
            {
                IPAddress ipServerReq = IPAddress.Parse(ip_server);
                IPEndPoint remoteEP;
                remoteEP = new IPEndPoint(ipServerReq, port);
                // Create a TCP/IP socket.
                client = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                IAsyncResult result = client.BeginConnect(remoteEP, new AsyncCallback(ConnectCallback), client);
                // Waits up to 2 seconds for the connect; on timeout the socket is closed and false
                // is returned.
                bool success = result.AsyncWaitHandle.WaitOne(2000, true);
                if (!success)
                {
                    client.Close();
                    return false;
                }
                // A refused connect also finishes within the timeout, so only a connected socket
                // counts.
                return client.Connected;

            }
            catch (Exception e)
            {
                Console.WriteLine(e.ToString());
                return false;
            }
        }

        /// <summary>
        /// Throws if StartClient was never called or the socket is already closed; a socket that
        /// never connected is still closed before Shutdown's error is thrown.
        /// </summary>
        public void cerrar_socket()
        {            
            // Release the socket.
            try
            {
                client.Shutdown(SocketShutdown.Both);
            }
            finally
            {
                client.Close(); 
            }
        }

        private static void ConnectCallback(IAsyncResult ar)
        {
            try
            {
                // Retrieve the socket from the state object.
                Socket client = (Socket)ar.AsyncState;

                // Complete the connection.
                client.EndConnect(ar);

                Console.WriteLine("Socket connected to {0}",
                    client.RemoteEndPoint.ToString());

                // Signal that the connection has been made.
                connectDone.Set();
            }
            catch (Exception e)
            {
                Console.WriteLine(e.ToString());
            }
        }


        public byte[] Receive(Socket client)
        {
            try
            {
                // Create the state object.
                StateObject state = new StateObject();
                state.workSocket = client;

                // Begin receiving the data from the remote device.
                client.BeginReceive(state.buffer, 0, StateObject.BufferSize, 0,
                                    new AsyncCallback(ReceiveCallback), state);
                // Blocks with no timeout until a chunk ending in byte 4 arrives, or until the
                // peer closes or the connection fails, which give an empty response.
                receiveDone.WaitOne();
                // Reset here so the next Receive waits for its own response.
                receiveDone.Reset();
                // The response was decoded as ISO-8859-1, one char per byte, so encoding it the
                // same way gives the bytes back as they were sent.
                return Encoding.GetEncoding(28591).GetBytes(response);
            }
            catch (Exception e)
            {
                Console.WriteLine(e.ToString());
                return new byte[0];
            }
        }

        private static void ReceiveCallback(IAsyncResult ar)
        {
            try
            {
                // Retrieve the state object and the client socket 
                // from the asynchronous state object.
                StateObject state = (StateObject)ar.AsyncState;
                Socket client = state.workSocket;

                // Read data from the remote device.
                int bytesRead = client.EndReceive(ar);

                // Zero bytes means the peer closed before byte 4, which counts as no response.
                if (bytesRead > 0)
                {
                    // There might be more data, so store the data received so far.
                    state.sb.Append(Encoding.GetEncoding(28591).GetString(state.buffer, 0, bytesRead));

                    //fin de mensaje cuando se recibe un end of transmission
                    if (state.buffer[bytesRead-1] == 4)
                    {
                        response = state.sb.ToString();
                        receiveDone.Set();
                    }
                    else
                    {
                        client.BeginReceive(state.buffer, 0, StateObject.BufferSize, 0,
                                            new AsyncCallback(ReceiveCallback), state);
                    }
                }
                else
                {
                    response = String.Empty;
                    receiveDone.Set();
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.ToString());
                response = String.Empty;
                receiveDone.Set();
            }
        }

        //Aca se envía el comando
        public void Send(Socket client, byte[] byteData)
        {
            // Begin sending the data to the remote device.
            client.BeginSend(byteData, 0, byteData.Length, 0, new AsyncCallback(SendCallback), client);
            // Blocks until SendCallback signals, which it also does when EndSend fails.
            sendDone.WaitOne();
            sendDone.Reset();
        }

        private static void SendCallback(IAsyncResult ar)
        {
            try
            {
                // Retrieve the socket from the state object.
                Socket client = (Socket)ar.AsyncState;

                // Complete sending the data to the remote device.
                int bytesSent = client.EndSend(ar);
                Console.WriteLine("Sent {0} bytes to server.", bytesSent);

                // Signal that all bytes have been sent.
                sendDone.Set();
            }
            catch (Exception e)
            {
                Console.WriteLine(e.ToString());
                sendDone.Set();
            }
        }
    }
}
