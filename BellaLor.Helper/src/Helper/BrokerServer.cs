/*
 * Runs a per-user broker loop that serves one client at a time over a named pipe whose DACL admits
 * only the given user SID and LocalSystem. Each connection carries one length-prefixed JSON
 * request: Read decodes it, Handle dispatches the verb to helper routines, and Write sends one
 * framed response before the pipe is disconnected and a new one is created. The loop returns exit
 * code 0 when no client connects within the idle window or when a Shutdown request arrives.
 * Malformed frames and clients that drop mid-request get no reply, and the loop goes on.
 */
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.Json;
using BellaLor.Elevation;

namespace BellaLor.Helper;

/// <summary>Broker mode: the per-user broker. It listens on its pipe channel
/// and exits on its own after a window without requests.</summary>
static class BrokerServer
{
    /// <summary>How long the broker waits without requests before exiting.</summary>
    static readonly TimeSpan IdleTimeout = TimeSpan.FromMinutes(30);

    /// <summary>
    /// Web defaults give camelCase, case-insensitive property names for both requests and
    /// responses.
    /// </summary>
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public static int Run(string userSid)
    {
        var pipeName = BrokerChannel.PipeName(userSid);
        var security = BuildSecurity(userSid);
        Console.WriteLine($"broker listening on {pipeName}");

        while (true)
        {
            // A fresh single-instance pipe is made for each connection, and the using declaration
            // disposes it at the end of every loop pass, including after continue.
            using var server = NamedPipeServerStreamAcl.Create(
                pipeName, PipeDirection.InOut, 1,
                PipeTransmissionMode.Byte, PipeOptions.Asynchronous,
                0, 0, security);
            // The timeout restarts with each new pipe, so the 30-minute window counts from the
            // last connection, not from startup.
            if (!server.WaitForConnectionAsync().Wait(IdleTimeout))
                return 0;           // idle window elapsed without any client: exit

            try
            {
                var request = Read(server);
                if (request is null) continue;   // malformed or empty read: keep serving
                if (request.Verb == BrokerVerb.Shutdown)
                {
                    Write(server, new BrokerResponse { Status = BrokerStatus.Ok, Message = "bye" });
                    return 0;
                }
                Write(server, Handle(request, userSid));
            }
            catch (IOException)
            {
                // The client went away mid-request; serve the next connection.
            }
            finally
            {
                // Runs on every path, including continue, return and a caught IOException, so the
                // client is disconnected before the stream is disposed.
                if (server.IsConnected) server.Disconnect();
            }
        }
    }

    /// <summary>
    /// Missing string fields fall back to defaults: "BellaLor" for a restore point description,
    /// otherwise an empty string. ApplyUpdate is always refused with BadRequest.
    /// </summary>
    static BrokerResponse Handle(BrokerRequest request, string userSid) => request.Verb switch
    {
        BrokerVerb.Ping => new BrokerResponse { Status = BrokerStatus.Ok, Message = "ready" },
        BrokerVerb.CreateRestorePoint => Program.CreateRestorePointForBroker(request.Description ?? "BellaLor"),
        BrokerVerb.CheckSystemProtection => Program.CheckSystemProtectionForBroker(),
        BrokerVerb.ListRestorePoints => Program.ListRestorePointsForBroker(),
        BrokerVerb.InstallDriver => DriverInstaller.Install(request.ArchivePath ?? "", request.Hwid ?? "", userSid),
        BrokerVerb.ApplyUpdate => new BrokerResponse
        {
            Status  = BrokerStatus.BadRequest,
            Message = "Updates are installed by the BellaLor updater, not through the helper.",
        },
        BrokerVerb.SetAffiliate => Program.SetAffiliateForBroker(request.Affiliate ?? ""),
        BrokerVerb.RevertDriver => DriverReverter.Revert(request.InstanceIds, request.CurrentVersion, request.TargetVersion),
        _ => new BrokerResponse { Status = BrokerStatus.BadRequest, Message = "unknown verb" },
    };

    /// <summary>DACL for the per-user channel: the user's SID gets read/write,
    /// LocalSystem gets full control.</summary>
    static PipeSecurity BuildSecurity(string userSid)
    {
        var security = new PipeSecurity();
        // The user gets only ReadWrite, not the right to change the pipe's ACL or ownership.
        security.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(userSid), PipeAccessRights.ReadWrite, AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null), PipeAccessRights.FullControl, AccessControlType.Allow));
        return security;
    }

    /// <summary>Reads one framed request (4-byte little-endian size + UTF-8 JSON),
    /// or null if the pipe closed or the frame is malformed.</summary>
    static BrokerRequest? Read(Stream stream)
    {
        var lengthBytes = new byte[4];
        if (!ReadExactly(stream, lengthBytes)) return null;
        var length = BitConverter.ToInt32(lengthBytes);
        // Frames are capped at 64 KiB (65536 bytes). A prefix of 70000 is refused before any
        // buffer is allocated, and zero or a negative value also yields null.
        if (length <= 0 || length > 64 * 1024) return null;

        var buffer = new byte[length];
        if (!ReadExactly(stream, buffer)) return null;

        try
        {
            // Deserialize returns null for a JSON literal null, which Run treats like a malformed
            // frame.
            return JsonSerializer.Deserialize<BrokerRequest>(buffer, Json);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    static void Write(Stream stream, BrokerResponse response)
    {
        var payload = JsonSerializer.SerializeToUtf8Bytes(response, Json);
        // Mirrors Read's framing: a 4-byte length in BitConverter byte order, then the UTF-8
        // payload.
        stream.Write(BitConverter.GetBytes(payload.Length));
        stream.Write(payload);
        stream.Flush();
    }

    static bool ReadExactly(Stream stream, byte[] buffer)
    {
        var offset = 0;
        while (offset < buffer.Length)
        {
            // Read may return fewer bytes than requested, so it loops. A zero return means the
            // peer closed before the buffer was full.
            var read = stream.Read(buffer, offset, buffer.Length - offset);
            if (read == 0) return false;
            offset += read;
        }
        return true;
    }
}
