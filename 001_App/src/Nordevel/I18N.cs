namespace Nordevel
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Text.RegularExpressions;

    /// <summary>
    /// The user's texts, in English, from the data file texts_en.txt embedded in the program.
    /// </summary>
    public static class I18N
    {
        private static readonly Dictionary<string, string> texts = Load();
        private static readonly Regex placeholder = new Regex(@"\{(\d+)");

        /// <summary>
        /// The text of key with args in its {0}, {1}... places. A key the file does not hold is
        /// itself the format. A place with no argument is left empty, so a text reads right for
        /// callers that pass fewer arguments.
        /// </summary>
        public static string _T(string key, params object[] args)
        {
            string text;
            if (!texts.TryGetValue(key, out text))
            {
                text = key;
            }
            int count = 0;
            foreach (Match m in placeholder.Matches(text))
            {
                count = Math.Max(count, int.Parse(m.Groups[1].Value) + 1);
            }
            if (count == 0)
            {
                return text;
            }
            object[] values = new object[Math.Max(count, args.Length)];
            for (int i = 0; i < values.Length; i++)
            {
                values[i] = i < args.Length ? args[i] : "";
            }
            return string.Format(text, values).Trim();
        }

        /// <summary>
        /// Lines "key = text"; "\n" in a text is a line break; lines starting with # are comments.
        /// </summary>
        private static Dictionary<string, string> Load()
        {
            Dictionary<string, string> result = new Dictionary<string, string>();
            using (Stream s = typeof(I18N).Assembly.GetManifestResourceStream("Nordevel.Resources.texts_en.txt"))
            using (StreamReader reader = new StreamReader(s))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    int eq = line.IndexOf('=');
                    if (line.StartsWith("#") || eq < 0)
                    {
                        continue;
                    }
                    result[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim().Replace("\\n", "\n");
                }
            }
            return result;
        }
    }
}
