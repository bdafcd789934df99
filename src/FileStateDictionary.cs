/*
 * Keeps a map from file path to FileState that is loaded from, and saved to, a text cache file of
 * "path|State" lines. Setting CacheFilePath, which the constructor does, reloads the map from that
 * file. SaveCacheFile writes the map back out, and Clear saves before emptying. Every dictionary
 * access locks on the dictionary object itself. Most failures are caught and swallowed rather than
 * thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
namespace SourceControl
{
    ///文件状态容器类
    ///作用：用来保存文件在文件服务器中的状态
    public class FileStateDictionary
    {
        /// <summary>
        /// This dictionary is both the map and the lock object for all access to it; Clone can
        /// replace it with another instance's dictionary.
        /// </summary>
        Dictionary<string, FileState> _dicState;

        //缓存文件的存储路径
        private string _cacheFilePath;
        public int Count
        {
            // The count is read under the lock, and any exception yields 0 instead of propagating.
            get
            {
                try
                {
                    lock (_dicState)
                    {
                        return _dicState.Count;
                    }
                }
                catch (Exception e)
                {
                    return 0;
                }
            }
        }
        public string CacheFilePath
        {
            get
            {
                try
                {
                    return _cacheFilePath;
                }
                catch (Exception e)
                {
                    return null;
                }
            }
            // Assigning a path reloads the map from that file at once, replacing the current
            // entries when the file exists.
            set
            {
                try
                {
                    _cacheFilePath = value;
                    this.LoadCacheFile();
                }
                catch (Exception e)
                {
                }
            }
        }
        /// 构造函数,将文件的状态文件载入
        public FileStateDictionary(string cacheFile)
        {
            try
            {
                // The dictionary must exist before CacheFilePath is set, since the setter's load
                // clears and fills it.
                _dicState = new Dictionary<string, FileState>();
                this.CacheFilePath = cacheFile;
            }
            catch (Exception e)
            {
                string message = e.Message;
            }
        }
        /// <summary>
        /// Each line of the cache file is "path|State". Lines without exactly one '|' are skipped.
        /// Reading stops at the first empty line or at the end of the file.
        /// </summary>
        public void LoadCacheFile()
        {
            try
            {
                // When the file is missing, the current entries are left as they are.
                if (File.Exists(this._cacheFilePath))
                {
                    string szKey = "_Init_";
                    string szValue = "";
                    string[] combo = null;
                    FileState status = FileState.Unchecked;
                    // Passing true lets the reader detect the file's encoding from a byte order
                    // mark.
                    using (StreamReader reader = new StreamReader(_cacheFilePath, true))
                    {
                        lock (this._dicState)
                        {
                            this._dicState.Clear();
                        }
                        // A line such as "a.cs|CheckedOut" splits into two parts and adds key
                        // "a.cs" with FileState.CheckedOut.
                        while ((szKey = reader.ReadLine()) != null && szKey.Length > 0)
                        {
                            combo = szKey.Split(new char[] { '|' });
                            if (combo.Count() == 2)
                            {
                                szValue = combo[0];
                                // The state text is matched case-sensitively against the five
                                // names, which are the same names SaveCacheFile writes through the
                                // enum's ToString.
                                if (combo[1].CompareTo("Added") == 0)
                                    status = FileState.Added;
                                if (combo[1].CompareTo("CheckedOut") == 0)
                                    status = FileState.CheckedOut;
                                if (combo[1].CompareTo("Deleted") == 0)
                                    status = FileState.Deleted;
                                if (combo[1].CompareTo("Unchecked") == 0)
                                    status = FileState.Unchecked;
                                if (combo[1].CompareTo("Unmaped") == 0)
                                    status = FileState.Unmaped;
                                lock (_dicState)
                                {
                                    // Dictionary.Add throws on a duplicate key, and the catch
                                    // below then ends the load with only the entries read so far.
                                    _dicState.Add(szValue, status);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                string message = e.Message;
            }
        }

        /// 将dic中的缓存写入文件

        public void SaveCacheFile()
        {
            try
            {
                // Nothing is written when the map is empty or no path is set, so an existing cache
                // file keeps its old contents.
                if (_dicState.Count <= 0 || string.IsNullOrEmpty(this._cacheFilePath))
                    return;
                // The old file is deleted first because the writer below opens in append mode,
                // which would otherwise add the entries after the previous contents.
                if (File.Exists(_cacheFilePath))
                    File.Delete(_cacheFilePath);
                using (StreamWriter writer = new StreamWriter(_cacheFilePath, true))
                {
                    lock (_dicState)
                    {
                        // The loop runs under the lock, so no other thread changes the dictionary
                        // while it is written out.
                        foreach (KeyValuePair<string, FileState> data in _dicState)
                        {
                            writer.WriteLine(data.Key + "|" + data.Value);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                string message = e.Message;
            }
        }
        /// 文件详细调试
        public string Debug()
        {
            // Builds one "\n"-prefixed "key|state" line per entry, for example "\na.cs|Added".
            string debug = "";
            lock (_dicState)
            {
                foreach (KeyValuePair<string, FileState> data in _dicState)
                {
                    debug = debug + "\n" + data.Key + "|" + data.Value;
                }
            }
            return debug;
        }
        public void Add(string key, FileState value)
        {
            // Keys are lower-cased so lookups ignore case, and Add throws if the lower-cased key
            // is already present.
            string szKey = key.ToLower();
            lock (_dicState)
            {
                _dicState.Add(szKey, value);
            }
        }

        public void Remove(string key)
        {
            string szKey = key.ToLower();
            lock (_dicState)
            {
                _dicState.Remove(szKey);
            }
        }

        public void Clear()
        {
            ///清空前保存当前缓存
            SaveCacheFile();
            lock (_dicState)
            {
                _dicState.Clear();
            }
        }
        public bool ContainsKey(string key)
        {
            string szKey = key.ToLower();
            bool bHave = false;
            lock (_dicState)
            {
                bHave = _dicState.ContainsKey(szKey);
            }
            return bHave;
        }

        /// <summary>
        /// Reading a missing key returns FileState.Unmaped instead of throwing, and setting a key
        /// adds or replaces its entry.
        /// </summary>
        public FileState this[string key]
        {
            get
            {
                string szKey = key.ToLower();
                FileState ret;
                try
                {
                    lock (_dicState)
                    {
                        ret = _dicState[szKey];
                    }
                }
                catch (Exception e)
                {
                    ret = FileState.Unmaped;
                }
                return ret;
            }
            set
            {
                string szKey = key.ToLower();
                try
                {
                    lock (_dicState)
                    {
                        _dicState[szKey] = value;
                    }
                }
                catch (Exception e)
                {
                }
            }
        }
        /// <summary>
        /// Only the reference is copied, so both instances share one dictionary and one lock, and
        /// changes made through either are seen by both.
        /// </summary>
        public void Clone(FileStateDictionary src)
        {
            this._dicState = src._dicState;
        }
    }
}
