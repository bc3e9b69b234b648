// Stand-in for the Anthropic Messages API, which can't be had here: a plain, deterministic
// "model" on http://127.0.0.1:<port>/ that answers POST /v1/messages in the API's JSON.
//   mono MessagesApi.exe <port> <api key>
// User text (of the messages since the model's last one) that names tools from the request's
// tools: a tool_use block for each, in the order named, whose input is the text's name=value
// words. Tool results: text quoting the first line of each. Anything else: text that repeats
// the question. A wrong x-api-key gets 401.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace MessagesApi
{
    public static class Program
    {
        private static int next;

        public static void Main(string[] args)
        {
            string key = args[1];
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + int.Parse(args[0]) + "/");
            listener.Start();
            Console.WriteLine("Listening on http://127.0.0.1:" + args[0] + "/");
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                try { Answer(context, key); }
                catch (Exception e) { Console.Error.WriteLine(e); }
            }
        }

        private static void Answer(HttpListenerContext context, string key)
        {
            HttpListenerRequest request = context.Request;
            // The anthropic-version header, which the real API requires, is never checked in this
            // stub.
            if (request.HttpMethod != "POST" || !request.Url.AbsolutePath.EndsWith("/v1/messages"))
                Reply(context, 404, Error("not_found_error", "Not found"));
            else if (request.Headers["x-api-key"] != key)
                Reply(context, 401, Error("authentication_error", "invalid x-api-key"));
            else
                using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
                    Reply(context, 200, Respond(JObject.Parse(reader.ReadToEnd())));
        }

        private static JObject Respond(JObject body)
        {
            // The user's turn: the messages after the last assistant one, merged as the API merges them.
            var blocks = body["messages"].Reverse().TakeWhile(m => (string)m["role"] == "user").Reverse()
                .SelectMany(m => m["content"].Type == JTokenType.String
                    ? new JArray(new JObject { ["type"] = "text", ["text"] = m["content"] })
                    : (JArray)m["content"]).ToList();
            var answer = new JArray();
            string stop = "end_turn";

            var results = blocks.Where(b => (string)b["type"] == "tool_result").ToList();
            string question = string.Join(" ", blocks.Where(b => (string)b["type"] == "text").Select(b => (string)b["text"]));
            if (results.Count > 0)
            {
                answer.Add(Text("Results: " + string.Join("; ", results.Select(r => "\"" + FirstLine(r["content"]) + "\""))));
            }
            else
            {
                var named = (body["tools"] ?? new JArray()).Select(t => (string)t["name"])
                    .Select(name => new { name, at = Regex.Match(question, @"\b" + Regex.Escape(name) + @"\b") })
                    .Where(t => t.at.Success).OrderBy(t => t.at.Index).ToList();
                var input = new JObject();
                foreach (Match m in Regex.Matches(question, @"(\w+)=(\S+)"))
                    input[m.Groups[1].Value] = m.Groups[2].Value;
                foreach (var tool in named)
                    answer.Add(new JObject { ["type"] = "tool_use", ["id"] = "toolu_" + ++next, ["name"] = tool.name, ["input"] = input });
                if (named.Count > 0) stop = "tool_use";
                else answer.Add(Text("You asked: " + question));
            }

            // In this stub, usage is the JSON's length divided by four, not a token count as the
            // API reports.
            return new JObject
            {
                ["id"] = "msg_" + ++next,
                ["type"] = "message",
                ["role"] = "assistant",
                ["model"] = body["model"],
                ["content"] = answer,
                ["stop_reason"] = stop,
                ["stop_sequence"] = null,
                ["usage"] = new JObject { ["input_tokens"] = body.ToString().Length / 4, ["output_tokens"] = answer.ToString().Length / 4 }
            };
        }

        // A tool result's content is a string or a list of text blocks.
        private static string FirstLine(JToken content)
        {
            string text = content == null ? "" : content.Type == JTokenType.String
                ? (string)content
                : string.Join("\n", content.Select(b => (string)b["text"]));
            return text.Split('\n')[0].Trim();
        }

        private static JObject Text(string text)
        {
            return new JObject { ["type"] = "text", ["text"] = text };
        }

        private static JObject Error(string type, string message)
        {
            return new JObject { ["type"] = "error", ["error"] = new JObject { ["type"] = type, ["message"] = message } };
        }

        private static void Reply(HttpListenerContext context, int status, JObject body)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(body.ToString());
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }
    }
}
