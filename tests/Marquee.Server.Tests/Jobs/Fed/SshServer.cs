/*
 * Starts a private sshd for one test and exposes what a client needs to log in: the port, the user
 * name and a private key. The constructor makes a host key and a client key with ssh-keygen,
 * authorizes the client key, and takes a free loopback port. It then writes a key-only config,
 * launches sshd in the foreground and returns once a TCP connect succeeds. Dispose stops the
 * process and removes the temp folder.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace Marquee.Server.Tests.Jobs.Fed;

/// <summary>
/// Debian's sshd (openssh-server, installed by .ci/run) started for one test on 127.0.0.1 and a free port, with its
/// own host key and config in a temp folder, letting the current user in with a key made here.
/// </summary>
public sealed class SshServer : IDisposable
{
    private readonly Process process;
    public string Folder { get; } = Directory.CreateTempSubdirectory("marquee-sshd-").FullName;
    public int Port { get; }
    public string User { get; } = Environment.UserName;
    public string PrivateKey { get; }

    public SshServer()
    {
        Keygen("host");
        Keygen("client");
        PrivateKey = File.ReadAllText(Path.Combine(Folder, "client"));
        File.Copy(Path.Combine(Folder, "client.pub"), Path.Combine(Folder, "authorized_keys"));
        // Binding to port 0 lets the OS choose a free port, which is read back and released so
        // that sshd can take it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        File.WriteAllText(Path.Combine(Folder, "sshd_config"), $"""
            Port {Port}
            ListenAddress 127.0.0.1
            HostKey {Folder}/host
            AuthorizedKeysFile {Folder}/authorized_keys
            PidFile none
            StrictModes no
            UsePAM no
            PasswordAuthentication no
            KbdInteractiveAuthentication no
            PermitRootLogin prohibit-password
            Subsystem sftp internal-sftp
            """);
        // Run as root, sshd expects its privilege-separation directory to exist, so it is created
        // before the start.
        if (Environment.UserName == "root") Directory.CreateDirectory("/run/sshd");
        process = Process.Start(new ProcessStartInfo("/usr/sbin/sshd", $"-D -e -f {Folder}/sshd_config")
            { RedirectStandardError = true, RedirectStandardOutput = true })!;
        // The error stream is read and discarded so that sshd's log output under -e cannot fill
        // the pipe and stall the process.
        process.ErrorDataReceived += (_, _) => { };
        process.BeginErrorReadLine();
        // Up to 50 connect attempts 100 ms apart, about 5 seconds in all; the first successful
        // connect returns from the constructor.
        for (var i = 0; i < 50; i++)
        {
            try { using var c = new TcpClient(); c.Connect(IPAddress.Loopback, Port); return; }
            catch (SocketException) { Thread.Sleep(100); }
        }
        throw new InvalidOperationException("sshd did not start");
    }

    private void Keygen(string name)
    {
        using var p = Process.Start(new ProcessStartInfo("ssh-keygen", $"-q -t ed25519 -N \"\" -f {Folder}/{name}") { RedirectStandardOutput = true })!;
        p.WaitForExit();
    }

    public void Dispose()
    {
        // Kill throws InvalidOperationException when the process has already exited; that
        // exception is ignored so that the folder is still removed.
        try { process.Kill(); process.WaitForExit(); } catch (InvalidOperationException) { }
        process.Dispose();
        try { Directory.Delete(Folder, true); } catch (IOException) { }
    }
}
