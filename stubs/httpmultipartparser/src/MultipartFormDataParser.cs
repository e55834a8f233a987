// Stand-in for the HttpMultipartParser library (not served here), in the form the server's broker
// listener uses: a multipart/form-data body is parsed; plain fields become Parameters, and each
// file part is saved to disk (FilePart.FileName is then the saved path) and carries the task id
// and customer named by the form fields "taskId" and "customerId" (default 0 and "none").
// Files go to SaveDirectory(customerId); by default <temp>/BravaTiaFetchedFiles/<customerId>.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace HttpMultipartParser
{
    public class ParameterPart
    {
        public string Name { get; set; }
        public string Data { get; set; }
    }

    public class FilePart
    {
        public string Name { get; set; }
        /// <summary>Full path of the saved file.</summary>
        public string FileName { get; set; }
        public string ContentType { get; set; }
        public int TaskId { get; set; }
        public string CustomerId { get; set; }
    }

    public class MultipartFormDataParser
    {
        public static Func<string, string> SaveDirectory { get; set; } =
            customerId => Path.Combine(Path.GetTempPath(), "BravaTiaFetchedFiles", customerId);

        public List<ParameterPart> Parameters { get; } = new List<ParameterPart>();

        public List<FilePart> Files { get; } = new List<FilePart>();

        public MultipartFormDataParser(Stream stream, Encoding encoding)
        {
            byte[] body;
            // The whole body is copied into memory before any part is parsed, whereas the library
            // reads the stream through a buffer part by part.
            using (var memory = new MemoryStream())
            {
                stream.CopyTo(memory);
                body = memory.ToArray();
            }

            // The body starts with "--<boundary>\r\n"; parts are separated by "\r\n--<boundary>".
            int firstLineEnd = IndexOf(body, Encoding.ASCII.GetBytes("\r\n"), 0);
            if (firstLineEnd < 0)
                throw new InvalidDataException("Not a multipart body");
            byte[] delimiter = Encoding.ASCII.GetBytes("\r\n" + Encoding.ASCII.GetString(body, 0, firstLineEnd));

            var files = new List<Tuple<FilePart, byte[]>>();
            int position = firstLineEnd + 2;
            while (position < body.Length)
            {
                int headersEnd = IndexOf(body, Encoding.ASCII.GetBytes("\r\n\r\n"), position);
                int partEnd = IndexOf(body, delimiter, position);
                if (headersEnd < 0 || partEnd < 0 || headersEnd > partEnd)
                    break;

                string headers = encoding.GetString(body, position, headersEnd - position);
                byte[] data = new byte[partEnd - headersEnd - 4];
                Array.Copy(body, headersEnd + 4, data, 0, data.Length);

                string name = Header(headers, "name");
                string fileName = Header(headers, "filename");
                if (fileName == null)
                {
                    Parameters.Add(new ParameterPart { Name = name, Data = encoding.GetString(data) });
                }
                else
                {
                    Match type = Regex.Match(headers, @"Content-Type:\s*(\S+)", RegexOptions.IgnoreCase);
                    files.Add(Tuple.Create(new FilePart { Name = name, FileName = Path.GetFileName(fileName), ContentType = type.Success ? type.Groups[1].Value : null }, data));
                }

                position = partEnd + delimiter.Length;
                if (position + 1 < body.Length && body[position] == '-' && body[position + 1] == '-')
                    break;
                position += 2;
            }

            int.TryParse(Parameter("taskId"), out int taskId);
            string customerId = Parameter("customerId") ?? "none";
            foreach (var file in files)
            {
                string directory = SaveDirectory(customerId);
                Directory.CreateDirectory(directory);
                string path = Path.Combine(directory, file.Item1.FileName);
                File.WriteAllBytes(path, file.Item2);
                file.Item1.FileName = path;
                file.Item1.TaskId = taskId;
                file.Item1.CustomerId = customerId;
                Files.Add(file.Item1);
            }
        }

        private string Parameter(string name)
        {
            return Parameters.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase))?.Data?.Trim();
        }

        private static string Header(string headers, string attribute)
        {
            Match match = Regex.Match(headers, @"[;\s]" + attribute + "=\"([^\"]*)\"", RegexOptions.IgnoreCase);
            return match.Success ? match.Groups[1].Value : null;
        }

        private static int IndexOf(byte[] data, byte[] pattern, int start)
        {
            for (int i = start; i <= data.Length - pattern.Length; i++)
            {
                int j = 0;
                while (j < pattern.Length && data[i + j] == pattern[j]) j++;
                if (j == pattern.Length) return i;
            }
            return -1;
        }
    }
}
