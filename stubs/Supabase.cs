// Stand-in for the Supabase C# client (Supabase, Postgrest), which no registry serves. It does the
// two requests the plug-in makes over HTTP: a table query with an "in" filter and a storage
// download. Sign-in is not rebuilt: a client made with a key counts as signed in.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Postgrest.Attributes;
using Postgrest.Models;

namespace Supabase
{
    public class Client
    {
        private readonly HttpClient _http = new HttpClient();

        public Client(string url, string key)
        {
            _http.BaseAddress = new Uri(url.TrimEnd('/') + "/");
            _http.DefaultRequestHeaders.Add("apikey", key ?? "");
            Auth = new Gotrue.Auth { CurrentSession = string.IsNullOrEmpty(key) ? null : new Gotrue.Session() };
            Storage = new Storage.Storage(_http);
        }

        public Gotrue.Auth Auth { get; }
        public Storage.Storage Storage { get; }

        public Postgrest.Table<T> From<T>() where T : BaseModel, new() => new Postgrest.Table<T>(_http);
    }
}

namespace Supabase.Gotrue
{
    public class Session { }

    public class Auth
    {
        public Session CurrentSession { get; set; }
    }
}

namespace Supabase.Storage
{
    public class Storage
    {
        private readonly HttpClient _http;

        internal Storage(HttpClient http) => _http = http;

        public Bucket From(string id) => new Bucket(_http, id);
    }

    public class Bucket
    {
        private readonly HttpClient _http;
        private readonly string _id;

        internal Bucket(HttpClient http, string id)
        {
            _http = http;
            _id = id;
        }

        /// <summary>The object's bytes; throws when the server refuses.</summary>
        public async Task<byte[]> Download(string path, EventHandler<float> onProgress)
        {
            // onProgress is never called, while the real client reports download progress through
            // it.
            var response = await _http.GetAsync($"storage/v1/object/{_id}/{path}");
            response.EnsureSuccessStatusCode();
            return await response.Content.ReadAsByteArrayAsync();
        }
    }
}

namespace Postgrest
{
    public static class Constants
    {
        public enum Operator { In }
    }

    public class ModeledResponse<T>
    {
        public List<T> Models { get; set; }
    }

    public class Table<T> where T : BaseModel, new()
    {
        private readonly HttpClient _http;
        private readonly List<string> _filters = new List<string>();

        internal Table(HttpClient http) => _http = http;

        public Table<T> Filter(string column, Constants.Operator op, List<string> values)
        {
            // op is ignored, so every filter is sent as an in filter, whereas the real client
            // sends the operator it is given.
            _filters.Add($"{Uri.EscapeDataString(column)}=in.({string.Join(",", values.Select(Uri.EscapeDataString))})");
            return this;
        }

        /// <summary>Rows of the model's table, each column mapped onto the property that names it.</summary>
        public async Task<ModeledResponse<T>> Get()
        {
            var response = await _http.GetAsync($"rest/v1/{typeof(T).GetCustomAttribute<TableAttribute>().Name}?{string.Join("&", _filters)}");
            response.EnsureSuccessStatusCode();
            var models = JArray.Parse(await response.Content.ReadAsStringAsync()).Select(row =>
            {
                var model = new T();
                foreach (var property in typeof(T).GetProperties())
                {
                    var column = property.GetCustomAttribute<ColumnAttribute>();
                    if (column != null && row[column.Name] != null) property.SetValue(model, row[column.Name].ToObject(property.PropertyType));
                }
                return model;
            });
            return new ModeledResponse<T> { Models = models.ToList() };
        }
    }
}

namespace Postgrest.Models
{
    public abstract class BaseModel { }
}

namespace Postgrest.Attributes
{
    [AttributeUsage(AttributeTargets.Class)]
    public class TableAttribute : Attribute
    {
        public TableAttribute(string name) => Name = name;
        public string Name { get; }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class ColumnAttribute : Attribute
    {
        public ColumnAttribute(string name) => Name = name;
        public string Name { get; }
    }

    /// <summary>The key column; shouldInsert says whether it is sent on insert.</summary>
    public class PrimaryKeyAttribute : ColumnAttribute
    {
        /// <summary>
        /// shouldInsert is dropped, unlike the real attribute, which keeps it for inserts.
        /// </summary>
        public PrimaryKeyAttribute(string name, bool shouldInsert) : base(name) { }
    }
}
