// Stand-in for the data library's dictionary: reads the .dcf subset described in README.md,
// from a file or from text (a .csdb and the sync server keep the dictionary as text).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CSPro.Util;

namespace CSPro.Dictionary
{
    public class DictionaryItem
    {
        public string Label { get; set; }
        /// <summary>1-based position on the line.</summary>
        public int Start { get; set; }
        public int Length { get; set; }
        public Dictionary<string, string> ValueLabels { get; } = new Dictionary<string, string>();

        public string GetValue(string line)
        {
            return line.PadRight(Start - 1 + Length).Substring(Start - 1, Length);
        }
    }

    public class DictionaryRecord
    {
        public string Label { get; set; }
        public string RecordTypeValue { get; set; } = "";
        public List<DictionaryItem> Items { get; } = new List<DictionaryItem>();
    }

    public class DataDictionary
    {
        public string Name { get; private set; }
        public int RecordTypeStart { get; private set; } = 1;
        public int RecordTypeLength { get; private set; }
        public List<DictionaryItem> IdItems { get; } = new List<DictionaryItem>();
        public List<DictionaryRecord> Records { get; } = new List<DictionaryRecord>();
        public string Text { get; private set; }

        public DataDictionary(string filename)
        {
            Parse(File.ReadAllText(filename));
        }

        private DataDictionary()
        {
        }

        public static DataDictionary FromText(string text)
        {
            var dictionary = new DataDictionary();
            dictionary.Parse(text);
            return dictionary;
        }

        public string GetKey(string line)
        {
            return string.Concat(IdItems.Select(item => item.GetValue(line)));
        }

        public string GetRecordType(string line)
        {
            return line.PadRight(RecordTypeStart - 1 + RecordTypeLength).Substring(RecordTypeStart - 1, RecordTypeLength);
        }

        /// <summary>The record that the line's record type names, or null when there is none.</summary>
        public DictionaryRecord GetRecord(string line)
        {
            string recordType = GetRecordType(line);
            return Records.FirstOrDefault(record => record.RecordTypeValue == recordType);
        }

        private void Parse(string text)
        {
            Text = text;
            DictionaryRecord record = null;
            DictionaryItem item = null;

            foreach (var entry in IniReader.Read(text))
            {
                string section = entry.Item1, key = entry.Item2, value = entry.Item3;

                if (key == null && section == "Record")
                    Records.Add(record = new DictionaryRecord());
                else if (key == null && section == "Item")
                {
                    item = new DictionaryItem();
                    (record == null ? IdItems : record.Items).Add(item);
                }
                else if (key == null)
                    continue;
                else if (section == "Dictionary" && key == "Name")
                    Name = value;
                else if (section == "Dictionary" && key == "RecordTypeStart")
                    RecordTypeStart = int.Parse(value);
                else if (section == "Dictionary" && key == "RecordTypeLen")
                    RecordTypeLength = int.Parse(value);
                else if (section == "Record" && key == "Label")
                    record.Label = value;
                else if (section == "Record" && key == "RecordTypeValue")
                    record.RecordTypeValue = value.Trim('\'');
                else if (section == "Item" && key == "Label")
                    item.Label = value;
                else if (section == "Item" && key == "Start")
                    item.Start = int.Parse(value);
                else if (section == "Item" && key == "Len")
                    item.Length = int.Parse(value);
                else if (section == "ValueSet" && key == "Value" && item != null)
                {
                    string[] codeAndLabel = value.Split(new[] { ';' }, 2);
                    item.ValueLabels[codeAndLabel[0].Trim()] = codeAndLabel.Length > 1 ? codeAndLabel[1].Trim() : "";
                }
            }

            if (string.IsNullOrEmpty(Name) || Records.Count == 0 || IdItems.Concat(Records.SelectMany(r => r.Items)).Any(i => i.Start < 1 || i.Length < 1))
                throw new InvalidDataException("The dictionary is not valid: it needs a name, a record and items with a start and a length.");
        }
    }
}
