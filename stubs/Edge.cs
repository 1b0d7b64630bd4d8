// Stand-in for EdgeJs (Edge.js), which scripts Node.js inside a .NET process and is
// not served by NuGet: runs the code in a `node` child process and calls the .NET functions back over
// its stdin/stdout, one JSON message a line.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace EdgeJs
{
    /// <summary>
    /// Edge.Func returns a delegate that sends the script and the input's public properties to
    /// node, runs any delegate-valued property when node calls it, and completes with node's result
    /// or an exception.
    /// </summary>
    public static class Edge
    {
        // node's side: the first line holds the code and the input, later lines the answers of .NET;
        // lines that start with \u0001 are the bridge's, all else node prints goes to the console
        const string Bridge = "const calls = {}; let n = 0;"
            + "const send = m => process.stdout.write('\\u0001' + JSON.stringify(m) + '\\n');"
            + "const rl = require('readline').createInterface({ input: process.stdin });"
            + "rl.on('close', () => process.exit());"
            + "rl.on('line', l => { const m = JSON.parse(l);"
            + " if (m.code === undefined) { const cb = calls[m.id]; delete calls[m.id]; return cb(m.error, m.result); }"
            + " m.funcs.forEach(f => m.data[f] = (payload, cb) => { calls[++n] = cb; send({ id: n, call: f, payload: payload }); });"
            + " new Function('require', m.code)(require)(m.data, (error, result) =>"
            + " send({ id: 0, error: error ? String(error.message || error) : null, result: result })); });";

        public static Func<object, Task<object>> Func(string code)
        {
            // Each call of the returned delegate starts its own node process and reruns the
            // script, so module-level state never carries over between calls, unlike Edge.js,
            // which compiles the function once in a Node runtime embedded in the process.
            return input =>
            {
                var done = new TaskCompletionSource<object>();
                var funcs = new Dictionary<string, Func<object, Task<object>>>();
                var data = new JObject();
                foreach (var property in input.GetType().GetProperties())
                {
                    object value = property.GetValue(input);
                    if (value is Func<object, Task<object>>)
                        funcs[property.Name] = (Func<object, Task<object>>)value;
                    else
                        data[property.Name] = value == null ? null : JToken.FromObject(value);
                }

                var node = Process.Start(new ProcessStartInfo("node", "-e \"" + Bridge + "\"")
                {
                    UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true,
                    StandardOutputEncoding = Encoding.UTF8
                });
                var stdin = new StreamWriter(node.StandardInput.BaseStream, new UTF8Encoding(false)) { AutoFlush = true };
                Action<object> send = message =>
                {
                    lock (stdin)
                        stdin.WriteLine(JsonConvert.SerializeObject(message));
                };
                send(new { code = code, data = data, funcs = funcs.Keys });

                new Thread(() =>
                {
                    string line;
                    while ((line = node.StandardOutput.ReadLine()) != null)
                    {
                        if (!line.StartsWith("\u0001"))
                        {
                            Console.WriteLine(line);
                            continue;
                        }
                        JObject message = JObject.Parse(line.Substring(1));
                        int id = (int)message["id"];
                        if (id == 0 && message["error"].Type == JTokenType.Null)
                            done.TrySetResult(ToDynamic(message["result"]));
                        else if (id == 0)
                            done.TrySetException(new Exception((string)message["error"]));
                        else
                            funcs[(string)message["call"]](ToDynamic(message["payload"])).ContinueWith(t => send(t.IsFaulted
                                ? new { id = id, error = t.Exception.GetBaseException().Message, result = (object)null }
                                : new { id = id, error = (string)null, result = t.Result }));
                    }
                    node.WaitForExit();
                    done.TrySetException(new Exception("node exited with code " + node.ExitCode));
                }) { IsBackground = true }.Start();

                return done.Task;
            };
        }

        // JSON as `dynamic` reads it: objects as ExpandoObject, whole numbers as int, arrays as object[]
        static object ToDynamic(JToken token)
        {
            switch (token.Type)
            {
                case JTokenType.Object:
                    IDictionary<string, object> obj = new ExpandoObject();
                    foreach (JProperty property in ((JObject)token).Properties())
                        obj[property.Name] = ToDynamic(property.Value);
                    return obj;
                case JTokenType.Array:
                    return token.Select(ToDynamic).ToArray();
                case JTokenType.Integer:
                    return (int)token;
                case JTokenType.Float:
                    return (double)token;
                default:
                    return ((JValue)token).Value;
            }
        }
    }
}
