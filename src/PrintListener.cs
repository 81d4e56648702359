using System;
using System.Collections.Generic;
using System.Drawing.Printing;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using PdfiumViewer;

namespace SubPrint
{
    // Prints the PDFs that white-listed addresses post over HTTP (port) and HTTPS (securePort)
    static class PrintListener
    {
        public static string printerName;

        static List<string> whiteList = new List<string>();
        static int port, securePort;
        static TcpListener listener, secureListener;

        public static void addWhiteList(string address)
        {
            whiteList.Add(address);
        }

        public static void setListeningPorts(int newPort, int newSecurePort)
        {
            port = newPort;
            securePort = newSecurePort;
            if (listener != null)
            {
                listen();
            }
        }

        public static void listen()
        {
            stop();
            listener = start(port, null);
            secureListener = start(securePort, CertificateManager.localhostCertificate());
        }

        public static void stop()
        {
            if (listener != null)
            {
                listener.Stop();
                secureListener.Stop();
                listener = secureListener = null;
            }
        }

        static TcpListener start(int listeningPort, X509Certificate2 certificate)
        {
            TcpListener tcpListener = TcpListener.Create(listeningPort); // IPv6 and IPv4
            tcpListener.Start();
            // on the thread pool, away from the caller's synchronization context
            Task.Run(() => accept(tcpListener, certificate));
            return tcpListener;
        }

        static async Task accept(TcpListener tcpListener, X509Certificate2 certificate)
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = await tcpListener.AcceptTcpClientAsync();
                }
                catch (Exception)
                {
                    return; // stopped
                }
                Task.Run(() => serve(client, certificate));
            }
        }

        static void serve(TcpClient client, X509Certificate2 certificate)
        {
            using (client)
            {
                try
                {
                    IPAddress address = ((IPEndPoint)client.Client.RemoteEndPoint).Address;
                    if (address.IsIPv4MappedToIPv6)
                    {
                        address = address.MapToIPv4();
                    }
                    Stream stream = client.GetStream();
                    if (certificate != null)
                    {
                        SslStream sslStream = new SslStream(stream);
                        sslStream.AuthenticateAsServer(certificate, false, SslProtocols.Tls12, false);
                        stream = sslStream;
                    }

                    string method = readLine(stream).Split(' ')[0];
                    int length = 0;
                    string line;
                    while ((line = readLine(stream).ToLowerInvariant()) != "")
                    {
                        if (line.StartsWith("content-length:"))
                        {
                            length = Int32.Parse(line.Substring(15));
                        }
                    }
                    byte[] body = new byte[length];
                    for (int read = 0, n; read < length; read += n)
                    {
                        if ((n = stream.Read(body, read, length - read)) == 0)
                        {
                            throw new EndOfStreamException();
                        }
                    }

                    if (!whiteList.Contains(address.ToString()))
                    {
                        SubPrint.WriteLog("Refused a request from " + address);
                        respond(stream, "403 Forbidden", "Address not allowed");
                    }
                    else if (method == "OPTIONS")
                    {
                        respond(stream, "200 OK", "");
                    }
                    else if (length == 0)
                    {
                        SubPrint.WriteLog("Refused an empty request from " + address);
                        respond(stream, "400 Bad Request", "No PDF document");
                    }
                    else
                    {
                        try
                        {
                            using (PdfDocument document = PdfDocument.Load(new MemoryStream(body)))
                            using (PrintDocument printDocument = document.CreatePrintDocument())
                            {
                                printDocument.PrinterSettings.PrinterName = printerName;
                                printDocument.PrintController = new StandardPrintController();
                                printDocument.Print();
                            }
                            SubPrint.WriteLog("Printed " + length + " bytes from " + address + " on " + printerName);
                            respond(stream, "200 OK", "Printed");
                        }
                        catch (Exception ex)
                        {
                            SubPrint.WriteLog("Print from " + address + " failed: " + ex.Message);
                            respond(stream, "500 Internal Server Error", ex.Message);
                        }
                    }
                }
                catch (Exception ex)
                {
                    SubPrint.WriteLog("Request failed: " + ex.Message);
                }
            }
        }

        static string readLine(Stream stream)
        {
            StringBuilder line = new StringBuilder();
            for (int b; (b = stream.ReadByte()) != -1 && b != '\n'; )
            {
                if (b != '\r')
                {
                    line.Append((char)b);
                }
            }
            return line.ToString();
        }

        static void respond(Stream stream, string status, string message)
        {
            byte[] bytes = Encoding.UTF8.GetBytes("HTTP/1.1 " + status + "\r\nAccess-Control-Allow-Origin: *\r\nAccess-Control-Allow-Methods: POST\r\n"
                + "Access-Control-Allow-Headers: Content-Type\r\nContent-Type: text/plain; charset=utf-8\r\nContent-Length: "
                + Encoding.UTF8.GetByteCount(message) + "\r\nConnection: close\r\n\r\n" + message);
            stream.Write(bytes, 0, bytes.Length);
        }
    }
}
