/*
 * Reads command-line switches for workspace, port and command, then either builds a workspace
 * folder tree or runs express_srv.js through Edge. The script gets the port, the workspace path
 * and three C# callbacks. Those callbacks load JSON files with include(...) expansion, add an id
 * to a state's JSON data, and render HTML into a black-and-white PNG receipt. Main must set
 * workspace and nport before Start reads them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using EdgeJs;
using System.Drawing;
using System.Drawing.Imaging; 

namespace JalteTor
{
    class Program
    {
        /// <summary>
        /// When a combined path is a key here, readJSON uses the stored text instead of reading the
        /// file.
        /// </summary>
        static Dictionary<string, string> state_cache = new Dictionary<string, string>();

        /// <summary>
        /// Set by Main and handed to the script as path.
        /// </summary>
        static string workspace = "";

        static int nport = 8080;

        static class Methods
        {
            /// <summary>
            /// Parses state.data as a JSON object and adds state.name as "id" when no id is
            /// present. For example, name "home" with data {"a":1} gives {"a":1,"id":"home"}. Any
            /// failure prints the exception and returns the empty string.
            /// </summary>
            public static string parseState(dynamic state)
            {
                string data = "";
                try
                {
                    string cookies = (string)state.cookies;

                    string id = (string)state.name;
                    JObject obj = JObject.Parse((string)state.data);
                    // An id already in the data is kept as is.
                    if (obj["id"] == null)
                    {
                        obj.Add("id", id);
                    }

                    data = obj.ToString();
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.ToString());
                }

                return data;
            }

            /// <summary>
            /// Include targets are resolved against the same basepath as the outer file, not
            /// against the folder of the including file.
            /// </summary>
            public static string readJSON(string basepath, string filename)
            {
                string str = "";

                string file = System.IO.Path.Combine(basepath, filename);
                try
                {
                    if (!state_cache.ContainsKey(file))
                    {
                        str = File.ReadAllText(file, Encoding.UTF8);
                    }
                    else
                    {
                        str = state_cache[file];
                    }

                    // Matches include(path), with at most one whitespace character around each
                    // parenthesis. "include( base/a.json )" captures base/a.json and is replaced
                    // by that file's fully expanded text.
                    Regex regex = new Regex(@"include\s?\(\s?([\.\w/\\]+)\s?\)");
                    str = regex.Replace(str, match =>
                    {
                        return readJSON(basepath, match.Groups[1].Value);
                    });
                }
                catch (Exception e)
                {
                    Console.WriteLine("failed to load " + file + " " + e.Message);
                    // Rethrowing means a failed nested include fails every outer read, and each
                    // level logs its own file.
                    throw e;
                }

                return str;
            }

            /// <summary>
            /// Drops croptop rows from the top, so croptop must be smaller than the height or the
            /// new Bitmap cannot be created.
            /// </summary>
            public static Bitmap MakeGrayscale3(Bitmap original, int croptop)
            {
                //create a blank bitmap the same size as original
                Bitmap newBitmap = new Bitmap(original.Width, original.Height-croptop);

                //get a graphics object from the new image
                using (Graphics g = Graphics.FromImage(newBitmap))
                {
                    //create the grayscale ColorMatrix
                    ColorMatrix colorMatrix = new ColorMatrix(
                       new float[][]
                       {
                            new float[]{0.299f, 0.299f, 0.299f, 0, 0},
                            new float[]{0.587f, 0.587f, 0.587f, 0, 0},
                            new float[]{0.114f, 0.114f, 0.114f, 0, 0},
                            new float[]{     0,      0,      0, 1, 0},
                            new float[]{     0,      0,      0, 0, 1}
                       });

                    //create some image attributes
                    ImageAttributes attributes = new ImageAttributes();

                    //set the color matrix attribute
                    attributes.SetColorMatrix(colorMatrix);

                    // After the matrix turns each pixel into 0.299R+0.587G+0.114B, the threshold
                    // sets channels above 0.77 to full and the rest to zero. A gray of 128 (about
                    // 0.50) becomes black, while 220 (about 0.86) becomes white.
                    attributes.SetThreshold(.77f);

                    //draw the original image on the new image
                    //using the grayscale color matrix
                    g.DrawImage(original, new Rectangle(0, 0, original.Width, original.Height-croptop), 0, croptop, original.Width, original.Height-croptop, GraphicsUnit.Pixel, attributes);
                }

                return newBitmap;
            }

            /// <summary>
            /// The output name is fixed, so each call overwrites the previous receipt.
            /// data.rootpath must end with a separator because it is joined by plain concatenation.
            /// The returned JSON holds the path the client uses, "/images/receipts/receipt.png".
            /// </summary>
            public static string createReceipt(dynamic data)
            {
                string rootpath = "images/receipts/";
                string url = rootpath + "receipt.png";

                using (Bitmap img = HtmlToBitmap.Render(data.rawhtml, data.width))
                {
                    // Zero keeps the full rendered height.
                    int croptop = 0;

                    using (Bitmap img2 = MakeGrayscale3(img, croptop))
                    {
                        img2.Save(data.rootpath + "public/" + url, ImageFormat.Png);
                    }
                }
                return "{ \"url\": \"/" + url + "\" }";
            }

            /// <summary>
            /// Being async void, Start returns to its caller at its first pending await. Exceptions
            /// after that point reach only the catch below.
            /// </summary>
            public static async void Start()
            {
                // Each wrapper moves the synchronous method onto the thread pool so it fits the
                // Func<object, Task<object>> shape Edge expects. For readJSON, msg must carry path
                // and filename.
                Func<object, Task<object>> readJSON = async (dynamic msg) =>
                {
                    return await Task.Run(() => Methods.readJSON(msg.path, msg.filename));
                };

                Func<object, Task<object>> readInitialState = async (msg) =>
                {
                    return await Task.Run(() => Methods.parseState(msg));
                };

                Func<object, Task<object>> createReceipt = async (msg) =>
                {
                    return await Task.Run(() => Methods.createReceipt(msg));
                };

                //start express
                try
                {
                    // Resolved against the current directory, not the workspace.
                    var script = File.ReadAllText("express_srv.js");
                    var func = Edge.Func(script);

                    // These property names are what the script sees. Its getState callback runs
                    // parseState.
                    await func(new { 
                        port = nport, 
                        path = workspace,
                        readJSON = readJSON,
                        createReceipt = createReceipt,
                        getState = readInitialState
                    });
                }
                catch (Exception e)
                {
                    Console.WriteLine(e.Message);
                }
            }

            /// <summary>
            /// Returns the argument after the first exact, case-sensitive match of param. For
            /// example, ["/port","9000"] gives "9000". A switch in last place has no value and
            /// yields null.
            /// </summary>
            private static string getParameter(string[] args, string param, int start)
            {
                for (int i = start; i < args.Length; i++)
                {
                    if (args[i] == param && i < args.Length-1)
                    {
                        return args[i + 1];
                    }
                }

                return null;
            }

            static void Main(string[] args)
            {
                // A relative /ws value is taken relative to the current directory.
                string workspacearg = getParameter(args, "/ws", 0);
                if (workspacearg != null)
                {
                    if (Path.IsPathRooted(workspacearg))
                    {
                        workspace = workspacearg;
                    }
                    else
                    {
                        workspace = Path.Combine(Directory.GetCurrentDirectory(), workspacearg);
                    }
                }
                else
                {
                    workspace = Directory.GetCurrentDirectory();
                }

                string nportarg = getParameter(args, "/port", 0);
                if (nportarg != null)
                {
                    // int.Parse throws on non-numeric input, which ends the program.
                    nport = int.Parse(nportarg);
                }

                string serverCommand = getParameter(args, "/cmd", 0);
                if (serverCommand == null)
                {
                    serverCommand = "run";
                }

                Console.WriteLine(serverCommand + " " + workspace + " on " + nport);

                if (serverCommand == "run")
                {
                    // Wait returns once Start yields, not when the server stops.
                    Task.Run(() => Start()).Wait();

                    // An infinite sleep keeps the process alive for the server, so the run path
                    // never reaches the create block.
                    Thread.Sleep(-1);
                }

                // CreateDirectory leaves existing folders untouched, so create can be repeated.
                // Any command other than run or create just prints and exits.
                if (serverCommand == "create")
                {
                    Directory.CreateDirectory(Path.Combine(workspace, "states"));
                    Directory.CreateDirectory(Path.Combine(workspace, "states/chunk"));
                    Directory.CreateDirectory(Path.Combine(workspace, "states/base"));
                    Directory.CreateDirectory(Path.Combine(workspace, "states/config"));
                    Directory.CreateDirectory(Path.Combine(workspace, "states/example"));
                    Directory.CreateDirectory(Path.Combine(workspace, "public"));
                    Directory.CreateDirectory(Path.Combine(workspace, "public/audio"));
                    Directory.CreateDirectory(Path.Combine(workspace, "public/images"));
                    Directory.CreateDirectory(Path.Combine(workspace, "public/images/receipts"));
                    Directory.CreateDirectory(Path.Combine(workspace, "public/libs"));
                    Directory.CreateDirectory(Path.Combine(workspace, "public/style"));
                    Directory.CreateDirectory(Path.Combine(workspace, "views"));
                    Directory.CreateDirectory(Path.Combine(workspace, "receipt"));
                }
            }
        }
    }
}
