/*
 * Builds text in memory and writes it as one UTF-8 file named _fileName inside _dir. The Append
 * methods return the same instance so calls can be chained. WriteAsync replaces any existing file
 * and returns the caught exception instead of throwing, or null on success. CopyTo then copies the
 * written file into another folder.
 */
using System.Text;
using System.IO;
using System.Threading.Tasks;
using System;

namespace SelviFen.Scripts.App.Diag
{
    public class TextFileBuilder
    {
        private readonly string _fileName;
        private readonly string _dir;
        
        private readonly StringBuilder _sb = new StringBuilder();

        public TextFileBuilder(string fileName, string dir)
        {
            _fileName = fileName;
            _dir = dir;
        }

        public TextFileBuilder AppendLine(string line)
        {
            _sb.AppendLine(line);
            return this;
        }

        public TextFileBuilder Append(StringBuilder sb)
        {
            _sb.Append(sb);
            return this;
        }

        public TextFileBuilder Append(TextFileBuilder textFile)
        {
            // Appends the other builder's buffer contents as they are at the time of this call.
            return Append(textFile._sb);
        }

        public async Task<Exception> WriteAsync()
        {
            // Directory creation sits outside the try, so a failure here throws instead of being
            // returned.
            if (!Directory.Exists(_dir))
            {
                Directory.CreateDirectory(_dir);
            }
            try
            {
                var path = Path.Combine(_dir, _fileName);

                // Passing false replaces any existing file instead of appending to it.
                using (var sw = new StreamWriter(path, false, Encoding.UTF8))
                {
                    await sw.WriteAsync(_sb.ToString());
                }
                return null;
            }
            catch (Exception ex)
            {
                return ex;
            }
        }

        /// <summary>
        /// Does nothing if WriteAsync has not yet produced the file; otherwise the target copy is
        /// overwritten.
        /// </summary>
        public void CopyTo(string targetDir)
        {
            if (!File.Exists(Path.Combine(_dir, _fileName)))
            {
                return;
            }
            if (!Directory.Exists(targetDir))
            {
                Directory.CreateDirectory(targetDir);
            }
            
            File.Copy(Path.Combine(_dir, _fileName), Path.Combine(targetDir, _fileName), true);
        }
    }
}
