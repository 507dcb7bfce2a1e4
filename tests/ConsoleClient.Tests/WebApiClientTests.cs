using System.Diagnostics;
using System.Text;
using Xunit;

namespace ConsoleClient.Tests
{
  public class WebApiClientTests
  {
    static readonly string Repo = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../.."));

    static string Folder(string path, params string[] names)
    {
      Directory.CreateDirectory(path);
      foreach (string name in names)
        File.WriteAllText(Path.Combine(path, name), "text of " + name);
      return path;
    }

    /// <summary>
    /// Starts the stand-in on serverFolder, then runs the built client in a terminal from two levels
    /// below root, which holds SendFiles/ and RecievedFiles/, and presses a key once the upload is
    /// reported. Returns what the client printed and its exit code.
    /// </summary>
    static (string Output, int ExitCode) Run(string serverFolder, string root)
    {
      string work = Folder(Path.Combine(root, "bin", "Debug"));
      var server = Process.Start(new ProcessStartInfo("dotnet")
      {
        ArgumentList = { Path.Combine(Repo, "stubs/FileService/bin/Debug/net10.0/FileService.dll"), "--Folder=" + serverFolder },
        RedirectStandardOutput = true
      });
      try
      {
        string line;
        while ((line = server.StandardOutput.ReadLine()) != null && !line.Contains("Now listening"))
        {
        }
        var client = Process.Start(new ProcessStartInfo("script")
        {
          ArgumentList = { "-qefc", "dotnet " + Path.Combine(Repo, "src/bin/Debug/ConsoleClient.dll"), "/dev/null" },
          WorkingDirectory = work,
          RedirectStandardInput = true,
          RedirectStandardOutput = true
        });
        var output = new StringBuilder();
        int c;
        while (!output.ToString().Contains("upload successful") && (c = client.StandardOutput.Read()) >= 0)
          output.Append((char)c);
        client.StandardInput.Write("x");
        client.StandardInput.Flush();
        output.Append(client.StandardOutput.ReadToEnd());
        client.WaitForExit();
        return (output.ToString(), client.ExitCode);
      }
      finally
      {
        server.Kill();
        server.WaitForExit();
      }
    }

    [Fact]
    public void ListsFetchesTheFirstFileAndPostsTheSendFiles()
    {
      string root = Directory.CreateTempSubdirectory().FullName;
      string server = Folder(Path.Combine(root, "server"), "b.txt", "a.txt");
      Folder(Path.Combine(root, "SendFiles"), "send1.txt", "send2.txt");
      Folder(Path.Combine(root, "RecievedFiles"));

      var (output, exitCode) = Run(server, root);

      Assert.Contains("a.txt", output);
      Assert.Contains("b.txt", output);
      Assert.Equal(File.ReadAllBytes(Path.Combine(server, "a.txt")), File.ReadAllBytes(Path.Combine(root, "RecievedFiles", "a.txt")));
      Assert.Contains("text of a.txt", output);
      foreach (string sent in new[] { "send1.txt", "send2.txt" })
        Assert.Equal(File.ReadAllBytes(Path.Combine(root, "SendFiles", sent)), File.ReadAllBytes(Path.Combine(server, sent)));
      Assert.Contains("upload successful", output);
      Assert.Equal(0, exitCode);
    }
  }
}
