/*
 * Keeps settings in a DataSet that is persisted as one XML file. Its Info table holds version and
 * project, and the first row of its Setting table holds one column per key. Further named tables
 * hold indexed rows. Setters add an object-typed column when a key is new. Writes go to disk at
 * once unless SetBuffer has been called; SaveBuffer then clears the flag and writes everything.
 * ReadFromDisk clears and reloads the rows, then makes sure both base tables have at least one
 * row.
 */
using System;
using System.Data;
using System.Linq;
using System.IO;
using System.Windows;

namespace Ocean_Leak_Test.Source
{
    public class ConfigManager
    {
        DataSet dataset;

        DataTable dt_info;
        DataTable dt_setting;

        private string current_file;
        bool bufferMode;

        /// <summary>
        /// Only builds the empty layout; nothing is read from the file until ReadFromDisk runs.
        /// </summary>
        public ConfigManager(string filename)
        {
            current_file = filename;

            dataset=new DataSet("Configuration");

            dt_info = new DataTable("Info");
            dt_setting = new DataTable("Setting");

            dt_info.Columns.Add("version", typeof(string));
            dt_info.Columns.Add("project", typeof(string));

            // A first row must exist, because the getters and setters index Rows[0].
            dt_info.Rows.Add(dt_info.NewRow());

            dt_info.Rows[0].SetField("version", "v0.1");
            dt_info.Rows[0].SetField("project", "OceanLeakTester");

            dt_setting.Rows.Add(dt_setting.NewRow());

            dataset.Tables.Add(dt_info);
            dataset.Tables.Add(dt_setting);

            bufferMode = false;
        }

        /// <summary>
        /// Adds a typed column only when it is missing, so repeat calls are harmless and an
        /// existing column keeps its type.
        /// </summary>
        protected void CreateKey(string key_name, Type type)
        {
            if (!dt_setting.Columns.Contains(key_name))
            {
                dt_setting.Columns.Add(new DataColumn(key_name, type));
            }
        }

        /// <summary>
        /// Creates the table on first use. SetTableSetting ignores tables that do not exist yet.
        /// </summary>
        protected void CreateTableKey(string table_name, string key_name, Type type)
        {
            DataTable table;

            if (!dataset.Tables.Contains(table_name))
            {
                table = new DataTable(table_name);
                dataset.Tables.Add(table);
            }
            else
            {
                table = dataset.Tables[table_name];
            }

            if (!table.Columns.Contains(key_name))
            {
                table.Columns.Add(new DataColumn(key_name, type));
            }
        }

        public void SetBuffer()
        {
            bufferMode = true;
        }

        /// <summary>
        /// The flag is cleared first because WriteToDisk returns early in buffer mode.
        /// </summary>
        public void SaveBuffer()
        {
            bufferMode = false;
            this.WriteToDisk();
        }

        /// <summary>
        /// Clears rows but keeps columns. Without a file, the Info row comes back blank rather than
        /// with the constructor's defaults.
        /// </summary>
        protected void ReadFromDisk()
        {
            dt_info.Clear();
            dt_setting.Clear();

            if (File.Exists(current_file))
            {
                dataset.ReadXml(current_file);
            }

            if (dt_info.Rows.Count == 0)
            {
                dt_info.Rows.Add(dt_info.NewRow());
            }

            if (dt_setting.Rows.Count == 0)
            {
                dt_setting.Rows.Add(dt_setting.NewRow());
            }
        }

        protected void WriteToDisk()
        {
            if (bufferMode) return;

            dataset.WriteXml(current_file);
        }

        /// <summary>
        /// Returns null for an unknown key, but DBNull for a known key whose cell was never set.
        /// </summary>
        protected object GetSetting(string key)
        {
            if (dt_setting.Columns.Contains(key))
            {
                return dt_setting.Rows[0][key];
            }

            return null;
        }

        /// <summary>
        /// Null or DBNull gives 0, and "12" gives 12; text that is not a number makes
        /// Convert.ToInt32 throw FormatException.
        /// </summary>
        protected int GetSettingInt(string key)
        {
            object obj = GetSetting(key);

            if (obj == null) return 0;
            if (obj is DBNull) return 0;

            return Convert.ToInt32(obj);
        }

        /// <summary>
        /// Only text equal to "true", ignoring case, counts; "1" gives false.
        /// </summary>
        protected bool GetSettingBool(string key)
        {
            object obj = GetSetting(key);

            if (obj == null) return false;
            if (obj is DBNull) return false;
            if (obj.ToString().ToLower() == "true") return true;

            return false;
        }

        /// <summary>
        /// A new key gets an object-typed column; save defaults to true.
        /// </summary>
        protected void SetSetting(string key, object obj, bool save=true)
        {
            if (dt_setting.Columns.Contains(key))
            {
                dt_setting.Rows[0].SetField(key, obj);
            }
            else
            {
                dt_setting.Columns.Add(key, typeof(object));
                dt_setting.Rows[0].SetField(key, obj);

            }

            if (save)
            {
                this.WriteToDisk();
            }
        }

        protected object GetTableSetting(string table_name, string key, int index)
        {
            if (!dataset.Tables.Contains(table_name))
            {
                return null;
            }

            DataTable table = dataset.Tables[table_name];

            if (table.Rows.Count <= index) return null;

            if (table.Columns.Contains(key))
            {
                object value = table.Rows[index][key];
                if (value is DBNull) return null;

                return value;
            }

            return null;
        }


        /// <summary>
        /// Pads with empty rows up to the index; index 3 on a one-row table adds three rows.
        /// Nothing is written to disk here, so callers must save separately.
        /// </summary>
        protected void SetTableSetting(string table_name, string key, object obj, int index)
        {
            if (!dataset.Tables.Contains(table_name))
            {
                return;
            }

            DataTable table = dataset.Tables[table_name];

            while (table.Rows.Count <= index)
            {
                table.Rows.Add(table.NewRow());
            }

            if (table.Columns.Contains(key))
            {
                table.Rows[index].SetField(key, obj);
            }
            else
            {
                table.Columns.Add(key, typeof(object));
                table.Rows[index].SetField(key, obj);
            }
        }

        /// <summary>
        /// Unlike GetTableSetting, this passes DBNull through instead of turning it into null.
        /// </summary>
        protected object GetSettingAt(string key, int index)
        {
            if (dt_setting.Rows.Count <= index) return null;

            if (dt_setting.Columns.Contains(key))
            {
                return dt_setting.Rows[index][key];
            }

            return null;
        }

        protected void SetSettingAt(string key, object obj, int index, bool save = true)
        {
            while (dt_setting.Rows.Count <= index)
            {
                dt_setting.Rows.Add(dt_setting.NewRow());
            }

            if (dt_setting.Columns.Contains(key))
            {
                dt_setting.Rows[index].SetField(key, obj);
            }
            else
            {
                dt_setting.Columns.Add(key, typeof(object));
                dt_setting.Rows[index].SetField(key, obj);
            }

            if (save)
            {
                this.WriteToDisk();
            }
        }

        /// <summary>
        /// Counts null, DBNull and anything whose text is empty as empty.
        /// </summary>
        protected bool IsDataEmpty(object obj)
        {
            if (obj is DBNull || obj == null || obj.ToString() == string.Empty) return true;
            return false;
        }

    }
}
