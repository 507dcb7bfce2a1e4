/*
 * Console client for a files service on localhost that lists the server's file names with a GET,
 * downloads one of them by index into a local folder and prints it, then uploads every file in
 * another folder as multipart form data. One HttpClient serves all three requests. The first two
 * block on .Result, while the upload finishes in a continuation and the final ReadKey holds the
 * process open meanwhile.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.IO;

namespace ConsoleClient
{
  class WebApiClient
  {
    /// <summary>
    /// Collects the text between each pair of double quotes, with no handling of escaped quotes.
    /// For ["a.txt","b.txt"] the quote at 1 gives beginQuote 2 and the quote at 7 gives endQuote 6,
    /// so the first item is "a.txt". beginQuote then becomes 8, skipping that closing quote.
    /// </summary>
    static List<string> ParseArrayOfJsonStrings(string str)
    {
      int endQuote, beginQuote = 0;
      List<string> fileList = new List<string>();
      do
      {
        beginQuote = str.IndexOf('"', beginQuote) + 1;
        if (beginQuote == 0) break;
        endQuote = str.IndexOf('"', beginQuote) - 1;
        // With an odd number of quotes the last IndexOf returns -1, which makes endQuote -2, so
        // the unmatched tail is dropped.
        if (endQuote < 0) break;
        string file = str.Substring(beginQuote, endQuote - beginQuote + 1);
        fileList.Add(file);
        beginQuote = endQuote + 2;
      } while (beginQuote < str.Count());
      return fileList;
    }

    /// <summary>
    /// Throws InvalidOperationException when name, which may contain ".." or be rooted, resolves to
    /// a full path outside folder.
    /// </summary>
    static string PathInsideFolder(string folder, string name)
    {
      string root = Path.GetFullPath(folder);
      // The trailing separator stops a sibling such as "RecievedFilesX" from passing the prefix
      // check.
      if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()))
        root += Path.DirectorySeparatorChar;
      string full = Path.GetFullPath(Path.Combine(root, name));
      if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase))
        throw new InvalidOperationException("File name resolves outside of folder " + root);
      return full;
    }

    [STAThreadAttribute]
    static void Main(string[] args)
    {
      HttpRequestMessage request = new HttpRequestMessage();
      MultipartFormDataContent form = new MultipartFormDataContent();

      // Get FileNames

      request.Method = HttpMethod.Get;
      request.Content = null;
      request.RequestUri = new Uri("http://localhost:9414/api/Files");

      HttpClient httpClient = new HttpClient();
      var task1 = httpClient.SendAsync(request);
      var response = task1.Result;

      var content = response.Content;
      var task2 = content.ReadAsStringAsync();
      string fileString = task2.Result;

      Console.Write("\n  Get Response content: {0}\n", fileString);

      Console.Write("\n  Server has these files for download:");
      List<string> fileList = ParseArrayOfJsonStrings(fileString);
      foreach (string file in fileList)
        Console.Write("\n    {0}", file);
      Console.WriteLine();

      // Get files 

      int fileNum = 0;        // file to get

      // Clamps the index into the list; an empty list leaves -1, which the Count check below
      // rejects.
      if (fileNum < 0)
        fileNum = 0;
      if (fileNum > fileList.Count() - 1)
        fileNum = fileList.Count() - 1;

      if (fileList.Count() > 0)
      {
        string uri = "http://localhost:9414/api/Files/";
        request.Method = HttpMethod.Get;
        // The server is asked for the file by its list index; the name at file1 only names the
        // local copy.
        request.RequestUri = new Uri(uri + fileNum.ToString());

        var task3 = httpClient.GetStreamAsync(request.RequestUri);

        string file1 = fileList[fileNum];
        Console.Write("\n  Retrieving: {0}", file1);

        // Write Retrieved File to Directory and display 
        // file specified

        using Stream strm = task3.Result;
        using FileStream fs = new FileStream(PathInsideFolder("../../RecievedFiles/", file1), FileMode.Create, FileAccess.ReadWrite);
        strm.CopyTo(fs);
        // Rewinds after the copy so the reader gets back the bytes just written.
        fs.Seek(0, SeekOrigin.Begin);
        StreamReader rdr = new StreamReader(fs);
        string text = rdr.ReadToEnd();

        Console.Write("\n\n{0}\n\n", text);
        rdr.Close();
        fs.Close();
      }

      // Post Request 

      string directory = "../../SendFiles/";
      request = new HttpRequestMessage();
      form = new MultipartFormDataContent();

      Console.Write("\n  Posting files:");
      string[] files = Directory.GetFiles(directory);
      foreach (string filename in files)
      {
        // These streams stay open until form is disposed in the continuation.
        FileStream fs3 = new FileStream(filename, FileMode.Open);
        string file2 = Path.GetFileName(filename);
        form.Add(new StreamContent(fs3), "file", file2);
        Console.Write("\n    {0}", file2);
      }
      request.Method = HttpMethod.Post;
      request.Content = form;
      request.RequestUri = new Uri("http://localhost:9414/api/files/");

      // Send request to service

      httpClient.SendAsync(request)
              .ContinueWith(task4 =>
              {
                // Disposes the form on every outcome, before the result is inspected.
                form.Dispose();
                if (!task4.IsCompletedSuccessfully)
                {
                  // A canceled task has a null Exception, so "canceled" is printed instead.
                  Console.Write("\n  upload failed: {0}", task4.Exception?.InnerException.Message ?? "canceled");
                  return;
                }
                Console.Write("\n  status: {0}", task4.Result.ReasonPhrase);
                if (task4.Result.IsSuccessStatusCode)
                {
                  Console.Write("\n  upload successful");
                }
              }
              );
      // Blocks Main so the upload continuation can print before the process exits.
      Console.Write("\n  Press key to continue: ");
      Console.ReadKey();
    }
  }
}
