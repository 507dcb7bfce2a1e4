using System.Diagnostics;
using System.Reflection;
using System.Text;
using Xunit;

namespace ConsoleClient.Tests
{
  public class WebApiClientTests
  {
    /// <summary>
    /// The repository root is taken as five directory levels above the test binaries, and both dll
    /// paths below are resolved against it.
    /// </summary>
    static readonly string Repo = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../.."));

    /// <summary>
    /// Creating a folder that already exists is not an error. Each file holds "text of " plus its
    /// name, so tests can compare bytes and find that text in the output. Returning the path lets
    /// calls nest inside arguments.
    /// </summary>
    static string Folder(string path, params string[] names)
    {
      Directory.CreateDirectory(path);
      foreach (string name in names)
        File.WriteAllText(Path.Combine(path, name), "text of " + name);
      return path;
    }

    /// <summary>
    /// Starts the stand-in on root/server holding serverFiles, then runs the built client in a
    /// terminal from root/bin/Debug/, beside SendFiles/ (two files) and RecievedFiles/, and presses a
    /// key once the upload is reported. Returns what the client printed, its exit code and root.
    /// </summary>
    static (string Output, int ExitCode, string Root) Run(params string[] serverFiles)
    {
      string root = Directory.CreateTempSubdirectory().FullName;
      Folder(Path.Combine(root, "SendFiles"), "send1.txt", "send2.txt");
      Folder(Path.Combine(root, "RecievedFiles"));
      var server = Process.Start(new ProcessStartInfo("dotnet")
      {
        ArgumentList = { Path.Combine(Repo, "stubs/FileService/bin/Debug/net10.0/FileService.dll"), "--Folder=" + Folder(Path.Combine(root, "server"), serverFiles) },
        RedirectStandardOutput = true
      });
      try
      {
        string line;
        // Blocks until the server logs that it is listening, so the client never connects before
        // the port is open. The loop also ends if the server's output closes.
        while ((line = server.StandardOutput.ReadLine()) != null && !line.Contains("Now listening"))
        {
        }
        // script runs the client in a pseudo-terminal and discards the typescript to /dev/null; -e
        // passes the client's exit code through.
        var client = Process.Start(new ProcessStartInfo("script")
        {
          ArgumentList = { "-qefc", "dotnet " + Path.Combine(Repo, "src/bin/Debug/ConsoleClient.dll"), "/dev/null" },
          WorkingDirectory = Folder(Path.Combine(root, "bin", "Debug")),
          RedirectStandardInput = true,
          RedirectStandardOutput = true
        });
        var output = new StringBuilder();
        int c;
        // Reading one character at a time stops as soon as the phrase appears, even when the line
        // it is on has no newline yet.
        while (!output.ToString().Contains("upload successful") && (c = client.StandardOutput.Read()) >= 0)
          output.Append((char)c);
        // This keypress lets the client exit after the upload.
        client.StandardInput.Write("x");
        client.StandardInput.Flush();
        output.Append(client.StandardOutput.ReadToEnd());
        client.WaitForExit();
        return (output.ToString(), client.ExitCode, root);
      }
      finally
      {
        // Kills the server even when startup or the client fails, so nothing keeps port 9414 busy
        // for the next test.
        server.Kill();
        server.WaitForExit();
      }
    }

    static void AssertPosted(string output, string root)
    {
      foreach (string sent in new[] { "send1.txt", "send2.txt" })
        Assert.Equal(File.ReadAllBytes(Path.Combine(root, "SendFiles", sent)), File.ReadAllBytes(Path.Combine(root, "server", sent)));
      Assert.Contains("upload successful", output);
    }

    [Fact]
    public void ListsFetchesTheFirstFileAndPostsTheSendFiles()
    {
      // The server sorts names ordinally, so a.txt gets index 0 and is the file the client
      // downloads.
      var (output, exitCode, root) = Run("b.txt", "a.txt");

      Assert.Contains("a.txt", output);
      Assert.Contains("b.txt", output);
      Assert.Equal(File.ReadAllBytes(Path.Combine(root, "server", "a.txt")), File.ReadAllBytes(Path.Combine(root, "RecievedFiles", "a.txt")));
      Assert.Contains("text of a.txt", output);
      AssertPosted(output, root);
      Assert.Equal(0, exitCode);
    }

    [Fact]
    public void AnEmptyServerRetrievesNothingAndStillPosts()
    {
      var (output, _, root) = Run();

      // With no files on the server, only whitespace comes between the download label and the
      // posting header.
      Assert.Matches(@"download:\s*Posting files:", output);
      Assert.Empty(Directory.GetFiles(Path.Combine(root, "RecievedFiles")));
      AssertPosted(output, root);
    }

    static T Method<T>(string name) where T : Delegate
    {
      return Type.GetType("ConsoleClient.WebApiClient, ConsoleClient")
        .GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static).CreateDelegate<T>();
    }

    [Fact]
    public void ParsesTheArrayOfNames()
    {
      var parse = Method<Func<string, List<string>>>("ParseArrayOfJsonStrings");

      Assert.Empty(parse("[]"));
      Assert.Equal(new[] { "b.txt", "a.txt", "c.txt" }, parse("[\"b.txt\",\"a.txt\",\"c.txt\"]"));
      // An empty string stays as an entry, and the space after the comma is skipped.
      Assert.Equal(new[] { "", "b.txt" }, parse("[\"\", \"b.txt\"]"));
    }

    [Fact]
    public void PathInsideFolderRefusesNamesOutsideTheFolder()
    {
      var inside = Method<Func<string, string, string>>("PathInsideFolder");
      string folder = Path.Combine(Path.GetTempPath(), "RecievedFiles");

      // The last name starts with the folder's own name, so a plain prefix check would wrongly
      // accept it.
      foreach (string name in new[] { "../x.txt", "/x.txt", "../RecievedFiles2/x" })
        Assert.Throws<InvalidOperationException>(() => inside(folder, name));
      Assert.Equal(Path.Combine(folder, "x.txt"), inside(folder, "x.txt"));
    }
  }
}
