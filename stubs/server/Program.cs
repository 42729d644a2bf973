// Stand-in for the product's backend (not in this repository), written from the clients' calls:
// SQL gateway, up/download protocol, completed list, emotion endpoints.
// HTTP on SERVER_PREFIX, MariaDB through DB_CONN, files under DATA_DIR (see start.sh).
using System.Collections.Specialized;
using System.Net;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Web;
using MySqlConnector;

/// <summary>
/// Main queues each HTTP request to Handle on the thread pool, which reads the body and picks a
/// handler by path; GET files come from DataDir's packages and www folders, anything else gets 404
/// and a thrown exception 500. The SQL gateway runs query0, query1, ... in turn, answering the last
/// result set as JSON or the summed affected rows. The up/download handler splits the body on its
/// first-line boundary, checks the login against the tester table and answers fields between a
/// fresh boundary. Uploads append package by package, each file's next expected package kept in
/// uploads under a lock.
/// </summary>
static class Server
{
    static readonly string Prefix = Environment.GetEnvironmentVariable("SERVER_PREFIX") ?? "http://127.0.0.1:8765/";
    static readonly string DbConn = Environment.GetEnvironmentVariable("DB_CONN");
    static readonly string DataDir = Path.GetFullPath(Environment.GetEnvironmentVariable("DATA_DIR") ?? ".");
    static readonly string ResultsDir = Path.Combine(DataDir, "results");
    static readonly string WwwDir = Path.Combine(DataDir, "www");

    // Uploads in progress: stored file -> (lastModified|pkgTotal, next expected package).
    static readonly Dictionary<string, (string Id, int Next)> uploads = new();

    static void Main()
    {
        var listener = new HttpListener();
        listener.Prefixes.Add(Prefix);
        listener.Start();
        Console.WriteLine("listening on " + Prefix);
        while (true)
        {
            var ctx = listener.GetContext();
            ThreadPool.QueueUserWorkItem(_ => Handle(ctx));
        }
    }

    static void Handle(HttpListenerContext ctx)
    {
        int status = 200;
        byte[] reply;
        try
        {
            byte[] body;
            using (var ms = new MemoryStream()) { ctx.Request.InputStream.CopyTo(ms); body = ms.ToArray(); }
            string path = ctx.Request.Url.AbsolutePath;
            if (path == "/calnelia_db_connector/" || path == "/calnelia_db_connector")
                reply = Utf8(Sql(HttpUtility.ParseQueryString(Encoding.UTF8.GetString(body))));
            else if (path == "/promoTesterUpDownload/request.php")
                reply = Utf8(Request(body));
            else if (path == "/track/completed_testers.php")
                reply = Utf8(Completed(HttpUtility.ParseQueryString(Encoding.UTF8.GetString(body))));
            else if (path == "/emo/pt/new" || path == "/scr/pt/new")
                reply = Utf8(Emotion(path, HttpUtility.ParseQueryString(Encoding.UTF8.GetString(body))));
            else if (ctx.Request.HttpMethod == "GET" && path.StartsWith("/packages/") && File.Exists(Path.Combine(DataDir, "packages", Path.GetFileName(path))))
                reply = File.ReadAllBytes(Path.Combine(DataDir, "packages", Path.GetFileName(path)));
            else if (ctx.Request.HttpMethod == "GET" && path.StartsWith("/www/") && File.Exists(Path.Combine(WwwDir, Path.GetFileName(path))))
                reply = File.ReadAllBytes(Path.Combine(WwwDir, Path.GetFileName(path)));
            else
            {
                status = 404;
                reply = Utf8("not found");
            }
        }
        catch (Exception e)
        {
            status = 500;
            reply = Utf8(e.Message);
            Console.WriteLine(e);
        }
        try
        {
            ctx.Response.StatusCode = status;
            ctx.Response.ContentLength64 = reply.Length;
            ctx.Response.OutputStream.Write(reply, 0, reply.Length);
            ctx.Response.Close();
        }
        catch (Exception e)
        {
            Console.WriteLine(e);
        }
    }

    static byte[] Utf8(string s) => Encoding.UTF8.GetBytes(s);

    // POST calnelia_db_connector/: runs query0, query1, ... in order. A SELECT answers a JSON array of
    // row objects keyed by column name or alias; otherwise the affected rows are summed.
    static string Sql(NameValueCollection form)
    {
        using var conn = new MySqlConnection(DbConn);
        conn.Open();
        string json = null;
        long affected = 0;
        for (int i = 0; form["query" + i] != null; i++)
        {
            using var cmd = new MySqlCommand(form["query" + i], conn);
            using var reader = cmd.ExecuteReader();
            if (reader.FieldCount > 0)
                json = Rows(reader);
            reader.Close();
            if (reader.RecordsAffected > 0)
                affected += reader.RecordsAffected;
        }
        return json ?? affected.ToString();
    }

    static string Rows(MySqlDataReader reader)
    {
        using var ms = new MemoryStream();
        using (var w = new Utf8JsonWriter(ms, new JsonWriterOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }))
        {
            w.WriteStartArray();
            while (reader.Read())
            {
                w.WriteStartObject();
                for (int c = 0; c < reader.FieldCount; c++)
                {
                    w.WritePropertyName(reader.GetName(c));
                    object v = reader.GetValue(c);
                    switch (v)
                    {
                        case DBNull: w.WriteNullValue(); break;
                        case DateTime d: w.WriteStringValue(d.ToString("yyyy-MM-dd HH:mm:ss")); break;
                        case bool b: w.WriteNumberValue(b ? 1 : 0); break;
                        case byte[] bytes: w.WriteStringValue(Encoding.UTF8.GetString(bytes)); break;
                        case sbyte or byte or short or ushort or int or uint or long:
                            w.WriteNumberValue(Convert.ToInt64(v)); break;
                        case ulong u: w.WriteNumberValue(u); break;
                        case decimal m: w.WriteNumberValue(m); break;
                        case float or double: w.WriteNumberValue(Convert.ToDouble(v)); break;
                        default: w.WriteStringValue(Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture)); break;
                    }
                }
                w.WriteEndObject();
            }
            w.WriteEndArray();
        }
        return Encoding.UTF8.GetString(ms.ToArray());
    }

    // POST promoTesterUpDownload/request.php: D + cmd + D + field + D ..., D = "\r\n" + boundary + "\r\n",
    // the boundary being the body's first line. Answers with its own boundary carrying month and year.
    static string Request(byte[] body)
    {
        int lineEnd = IndexOf(body, Utf8("\r\n"), 2);
        byte[] d = body.Take(lineEnd + 2).ToArray();
        var fields = new List<string>();
        int pos = d.Length;
        byte[] chunk = null;
        while (pos <= body.Length)
        {
            if (fields.Count == 8 && fields[0] == "UPLOAD")
            {
                chunk = body.Skip(pos).ToArray();
                break;
            }
            int next = IndexOf(body, d, pos);
            if (next < 0)
                break;
            fields.Add(Encoding.UTF8.GetString(body, pos, next - pos));
            pos = next + d.Length;
        }

        string cmd = fields.Count > 0 ? fields[0] : "";
        string[] answer;
        if (fields.Count < 3 || !LoginOk(fields[1], fields[2]))
            answer = new[] { "LOGIN_FAILED" };
        else if (cmd == "LOGIN_UPLOAD" || cmd == "LOGIN_DOWNLOAD")
            answer = new[] { "LOGIN_OK" };
        else if (cmd == "LOGOUT_UPLOAD" || cmd == "LOGOUT_DOWNLOAD")
            answer = new[] { "LOGOUT_OK" };
        else if (cmd == "DOWNLOAD_FILE" && fields.Count > 3)
            answer = Download(fields[1], fields[3]);
        else if (cmd == "UPLOAD" && chunk != null)
            answer = Upload(fields[3], fields[4], fields[5], int.Parse(fields[6]), int.Parse(fields[7]), chunk);
        else
            answer = new[] { "UNKNOWN_COMMAND" };

        string b = "-----" + DateTime.Now.Ticks + "-" + DateTime.Now.ToString("MM") + "-" + DateTime.Now.ToString("yyyy") + "-----";
        var sb = new StringBuilder("\r\n" + b + "\r\n");
        foreach (string f in answer)
            sb.Append(f + "\r\n" + b + "\r\n");
        return sb.ToString();
    }

    static int IndexOf(byte[] data, byte[] what, int from)
    {
        for (int i = from; i <= data.Length - what.Length; i++)
        {
            int k = 0;
            while (k < what.Length && data[i + k] == what[k]) k++;
            if (k == what.Length) return i;
        }
        return -1;
    }

    static bool LoginOk(string user, string hash)
    {
        using var conn = new MySqlConnection(DbConn);
        conn.Open();
        using var cmd = new MySqlCommand("SELECT COUNT(*) FROM tester WHERE archived=0 AND username=@u AND UPPER(password)=UPPER(@p)", conn);
        cmd.Parameters.AddWithValue("@u", user);
        cmd.Parameters.AddWithValue("@p", hash);
        return Convert.ToInt32(cmd.ExecuteScalar()) > 0;
    }

    // DOWNLOAD_FILE <name>_<id>: the package of a test assigned to the user, found through test.test_path.
    static string[] Download(string user, string testName)
    {
        using var conn = new MySqlConnection(DbConn);
        conn.Open();
        using var cmd = new MySqlCommand("SELECT test.test_path FROM tester_has_test, test WHERE tester_has_test.test_id = test.id " +
            "AND tester_has_test.tester_username = @u AND CONCAT(test.name, '_', test.id) = @t", conn);
        cmd.Parameters.AddWithValue("@u", user);
        cmd.Parameters.AddWithValue("@t", testName);
        string testPath = cmd.ExecuteScalar() as string;
        if (testPath == null || !File.Exists(Path.Combine(DataDir, testPath)))
            return new[] { "FILE_NOT_FOUND" };
        return new[] { "FILE_EXISTS", Prefix + testPath };
    }

    // UPLOAD: stores package pkgNo under results/<destFolder><fileName> and answers the next package
    // it expects. A package 1 of a file whose upload (same lastModified and total) stopped half way
    // is answered with the package to go on from.
    static string[] Upload(string fileName, string destFolder, string lastModified, int pkgNo, int pkgTotal, byte[] chunk)
    {
        // The clients send the local path's last part after '\'; on this machine it may still hold '/'.
        string target = Path.GetFullPath(Path.Combine(ResultsDir, destFolder.TrimStart('/'), Path.GetFileName(fileName.Replace('\\', '/'))));
        if (!target.StartsWith(ResultsDir + "/"))
            return new[] { "UPLOAD_REFUSED" };
        string id = lastModified + "|" + pkgTotal;
        lock (uploads)
        {
            uploads.TryGetValue(target, out var state);
            if (pkgNo == 1 && (state.Id != id || state.Next <= 1))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.WriteAllBytes(target, chunk);
                state = (id, 2);
            }
            else if (state.Id == id && pkgNo == state.Next)
            {
                using (var fs = new FileStream(target, FileMode.Append))
                    fs.Write(chunk, 0, chunk.Length);
                state.Next = pkgNo + 1;
            }
            else if (state.Id != id)
                state = (id, 1);
            uploads[target] = state;
            if (state.Next > pkgTotal)
                uploads.Remove(target);
            return new[] { "PACKAGE_RECEIVED", state.Next.ToString() };
        }
    }

    // track/completed_testers.php: tester_id, test_id, test_completed.
    static string Completed(NameValueCollection form)
    {
        using var conn = new MySqlConnection(DbConn);
        conn.Open();
        using var cmd = new MySqlCommand("INSERT INTO completed_testers (tester_id, test_id, test_completed) VALUES (@u, @t, @c)", conn);
        cmd.Parameters.AddWithValue("@u", form["tester_id"]);
        cmd.Parameters.AddWithValue("@t", int.Parse(form["test_id"]));
        cmd.Parameters.AddWithValue("@c", int.Parse(form["test_completed"]));
        return cmd.ExecuteNonQuery().ToString();
    }

    // Emotion web app (emo/pt/new face videos, scr/pt/new screen videos): records the posted fields.
    static string Emotion(string path, NameValueCollection form)
    {
        using var conn = new MySqlConnection(DbConn);
        conn.Open();
        using var cmd = new MySqlCommand("INSERT INTO emotion_posts (endpoint, user_id, test_name, stimuli_name, stimuli_viewed, video_url_full_path, server) " +
            "VALUES (@e, @u, @t, @s, @v, @p, @r)", conn);
        cmd.Parameters.AddWithValue("@e", path);
        cmd.Parameters.AddWithValue("@u", form["user_id"] ?? "");
        cmd.Parameters.AddWithValue("@t", form["test_name"] ?? "");
        cmd.Parameters.AddWithValue("@s", form["stimuli_name"] ?? "");
        cmd.Parameters.AddWithValue("@v", form["stimuli_viewed"] ?? "");
        cmd.Parameters.AddWithValue("@p", form["video_url_full_path"] ?? "");
        cmd.Parameters.AddWithValue("@r", form["server"] ?? "");
        cmd.ExecuteNonQuery();
        return "ok";
    }
}
