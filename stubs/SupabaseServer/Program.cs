// Stand-in for the Supabase server, which cannot be had here. It answers the plug-in's two requests:
// GET /rest/v1/{table}?{column}=in.(a,b) with the rows as JSON, read from PostgreSQL, and
// GET /storage/v1/object/{bucket}/{path} with the file {storage}/{bucket}/{path}.
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Npgsql;

namespace SupabaseServer
{
    public static class Program
    {
        /// <summary>SupabaseServer &lt;port&gt; &lt;storage folder&gt;; PRIBEVIA_DB holds the PostgreSQL connection string.</summary>
        public static void Main(string[] args)
        {
            Start(int.Parse(args[0]), args[1], Environment.GetEnvironmentVariable("PRIBEVIA_DB"));
            Console.WriteLine($"Listening on http://127.0.0.1:{args[0]}/");
            Thread.Sleep(Timeout.Infinite);
        }

        public static HttpListener Start(int port, string storage, string database)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    var context = await listener.GetContextAsync();
                    int status = 200;
                    byte[] body;
                    try
                    {
                        body = Serve(context.Request, storage, database, ref status);
                    }
                    catch (Exception ex)
                    {
                        status = 500;
                        body = Encoding.UTF8.GetBytes(ex.Message);
                    }
                    context.Response.StatusCode = status;
                    context.Response.Close(body, false);
                }
            });
            return listener;
        }

        private static byte[] Serve(HttpListenerRequest request, string storage, string database, ref int status)
        {
            // The apikey header is never checked here, while Supabase's API refuses requests
            // without a valid key.
            string path = Uri.UnescapeDataString(request.Url.AbsolutePath);
            if (path.StartsWith("/storage/v1/object/"))
            {
                string file = Path.Combine(storage, path.Substring(19));
                if (File.Exists(file)) return File.ReadAllBytes(file);
            }
            else if (path.StartsWith("/rest/v1/"))
            {
                using (var connection = new NpgsqlConnection(database))
                using (var command = new NpgsqlCommand($"SELECT coalesce(json_agg(t), '[]') FROM {Quote(path.Substring(9))} t WHERE true", connection))
                {
                    foreach (string column in request.QueryString.AllKeys)
                    {
                        string value = request.QueryString[column];
                        if (!value.StartsWith("in.(") || !value.EndsWith(")")) throw new NotSupportedException("Only the in filter is served.");
                        command.CommandText += $" AND {Quote(column)}::text = ANY(@p{command.Parameters.Count})";
                        command.Parameters.AddWithValue("p" + command.Parameters.Count, value.Substring(4, value.Length - 5).Split(','));
                    }
                    connection.Open();
                    return Encoding.UTF8.GetBytes((string)command.ExecuteScalar());
                }
            }
            status = 404;
            return Encoding.UTF8.GetBytes("Not found");
        }

        private static string Quote(string identifier) => "\"" + identifier.Replace("\"", "\"\"") + "\"";
    }
}
