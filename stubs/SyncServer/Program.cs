// Stand-in for the web sync server. Usage: SyncServer PREFIX FOLDER USER PASSWORD. Every request
// needs Basic auth; GET / lists the folder's files, GET /FILE sends one, PUT /FILE saves one.
using System.Net;
using System.Text;

// Serves one folder over HTTP one request at a time, checking for the exact Basic header first and
// refusing any name with a folder part before GET or PUT.
string prefix = args[0], folder = args[1];
string expectedAuthorization = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(args[2] + ":" + args[3]));

var listener = new HttpListener();
listener.Prefixes.Add(prefix);
listener.Start();
Console.WriteLine("Serving " + Path.GetFullPath(folder) + " at " + prefix);

while (true)
{
    var context = listener.GetContext();
    var request = context.Request;
    var response = context.Response;
    string name = Uri.UnescapeDataString(request.Url!.AbsolutePath.Substring(new Uri(prefix).AbsolutePath.Length));
    string path = Path.Combine(folder, name);

    if (request.Headers["Authorization"] != expectedAuthorization)
    {
        response.StatusCode = 401;
        response.AddHeader("WWW-Authenticate", "Basic realm=\"sync\"");
    }
    else if (name != Path.GetFileName(name) || name == "..")
        response.StatusCode = 400;
    else if (request.HttpMethod == "GET" && name == "")
        response.OutputStream.Write(Encoding.UTF8.GetBytes(string.Join("\n", Directory.GetFiles(folder).Select(Path.GetFileName))));
    else if (request.HttpMethod == "GET" && File.Exists(path))
        response.OutputStream.Write(File.ReadAllBytes(path));
    else if (request.HttpMethod == "GET")
        response.StatusCode = 404;
    else if (request.HttpMethod == "PUT" && name != "")
    {
        using (var file = File.Create(path))
            request.InputStream.CopyTo(file);
    }
    else
        response.StatusCode = 405;

    response.Close();
}
