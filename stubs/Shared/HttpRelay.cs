// 替身共用代码（stubs/ApiServer 与 stubs/Mihomo 都编译此文件），不是产品代码：
// 只监听环回地址的最小 HTTP 代理，支持 CONNECT 隧道与普通请求。
// 有上游代理时把请求原样交给上游（节点链路），没有时直连目标。
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace SyleVia.Stubs;

public static class HttpRelay
{
    private static readonly byte[] BadGateway = Encoding.ASCII.GetBytes("HTTP/1.1 502 Bad Gateway\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");

    public static TcpListener Listen(int port)
    {
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        return listener;
    }

    /// <param name="upstream">每个连接到来时决定上游代理；返回 null 表示直连目标。</param>
    /// <param name="count">经过的字节数：上行、下行。</param>
    public static async Task ServeAsync(TcpListener listener, Func<IPEndPoint?> upstream, Action<long, long>? count = null)
    {
        while (true)
        {
            TcpClient client;
            try
            {
                client = await listener.AcceptTcpClientAsync();
            }
            catch (Exception ex) when (ex is ObjectDisposedException or SocketException)
            {
                return;
            }
            _ = Task.Run(() => HandleAsync(client, upstream(), count ?? ((_, _) => { })));
        }
    }

    private static async Task HandleAsync(TcpClient client, IPEndPoint? upstream, Action<long, long> count)
    {
        using var _ = client;
        using var target = new TcpClient();
        var inbound = client.GetStream();
        try
        {
            var (head, rest) = await ReadHeadAsync(inbound);
            if (head is null) return;
            var request = head.Split("\r\n")[0].Split(' ');
            byte[] first;
            try
            {
                if (upstream is not null)
                {
                    await target.ConnectAsync(upstream.Address, upstream.Port);
                    first = [.. Encoding.Latin1.GetBytes(head), .. rest];
                }
                else if (request[0] == "CONNECT")
                {
                    var colon = request[1].LastIndexOf(':');
                    await target.ConnectAsync(request[1][..colon].Trim('[', ']'), int.Parse(request[1][(colon + 1)..]));
                    await inbound.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 200 Connection Established\r\n\r\n"));
                    first = rest;
                }
                else
                {
                    var uri = new Uri(request[1]);
                    await target.ConnectAsync(uri.Host, uri.Port);
                    // 转成源站形式并在响应后关闭，避免同一连接上的下一个请求被送到别的主机。
                    var headers = head.Split("\r\n").Skip(1).Where(line => line.Length > 0
                        && !line.StartsWith("Connection:", StringComparison.OrdinalIgnoreCase)
                        && !line.StartsWith("Proxy-Connection:", StringComparison.OrdinalIgnoreCase));
                    var rewritten = $"{request[0]} {uri.PathAndQuery} {request[2]}\r\n" + string.Join("\r\n", headers) + "\r\nConnection: close\r\n\r\n";
                    first = [.. Encoding.Latin1.GetBytes(rewritten), .. rest];
                }
            }
            catch (Exception ex) when (ex is SocketException or FormatException or ArgumentException or IndexOutOfRangeException)
            {
                await inbound.WriteAsync(BadGateway);
                return;
            }

            var outbound = target.GetStream();
            await outbound.WriteAsync(first);
            count(head.Length + rest.Length, 0);
            await Task.WhenAny(
                PumpAsync(inbound, outbound, n => count(n, 0)),
                PumpAsync(outbound, inbound, n => count(0, n)));
        }
        catch (Exception ex) when (ex is IOException or SocketException or ObjectDisposedException)
        {
            // 任一端断开即结束本连接。
        }
    }

    private static async Task<(string? Head, byte[] Remaining)> ReadHeadAsync(Stream stream)
    {
        var buffer = new byte[65536];
        var length = 0;
        while (length < buffer.Length)
        {
            var read = await stream.ReadAsync(buffer.AsMemory(length));
            if (read == 0) return (null, []);
            length += read;
            var end = buffer.AsSpan(0, length).IndexOf("\r\n\r\n"u8);
            if (end >= 0)
            {
                return (Encoding.Latin1.GetString(buffer, 0, end + 4), buffer[(end + 4)..length]);
            }
        }
        return (null, []);
    }

    private static async Task PumpAsync(Stream from, Stream to, Action<long> count)
    {
        var buffer = new byte[16384];
        int read;
        while ((read = await from.ReadAsync(buffer)) > 0)
        {
            await to.WriteAsync(buffer.AsMemory(0, read));
            count(read);
        }
    }
}
