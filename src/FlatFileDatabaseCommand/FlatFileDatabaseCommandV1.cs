/*
 * Wraps a native flat-file database library behind a command object: the constructor loads the
 * library from a path and logs in, then SQL text is routed by its leading keywords to a matching
 * native entry point. Write and DDL statements go through execute, which records the native
 * success flag, a status message and, for INSERT, UPDATE and DELETE, a number parsed from that
 * message. Reads go through execute_reader, which builds a DataReader that runs the native query,
 * parses the returned XML into column names, types and string rows, and holds the native result
 * pointer until close is called. Status text comes back through a 1024-byte buffer decoded as
 * UTF-16 and cut at the first disallowed character.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Xml;


namespace FlatFileDatabaseCommandV1NS
{
    public class FlatFileDatabaseCommandV1
    {
        /// <summary>
        /// Database name and password given at construction; execute_reader passes both to each
        /// DataReader it builds.
        /// </summary>
        public string db;
        public string password;

        /// <summary>
        /// Status text from the latest native call, or the local text "Invalid command!" when
        /// execute cannot route the statement.
        /// </summary>
        public string message;

        /// <summary>
        /// Success flag of the login or of the most recent execute call.
        /// </summary>
        public bool last_return_val = false;

        /// <summary>
        /// Set only by a successful INSERT, UPDATE or DELETE; other commands and failures leave the
        /// previous value in place.
        /// </summary>
        public long last_insert_id_or_affected_rows = 0;

        /// <summary>
        /// Strings are passed as UTF-8 byte arrays; where a message buffer is passed, the native
        /// side fills it and the managed side reads it back as UTF-16.
        /// </summary>
        [DllImport("flatfiledatabase.interop.dll")] public static extern void dll_init(byte[] path);
        [DllImport("flatfiledatabase.interop.dll")] public static extern void dll_unload();
        [DllImport("flatfiledatabase.interop.dll")] public static extern bool dll_login(byte[] db, byte[] password, byte[] message);
        [DllImport("flatfiledatabase.interop.dll")] public static extern void dll_print_licence_info(byte[] p_fullname, byte[] p_licencenumber, byte[] p_valid);
        [DllImport("flatfiledatabase.interop.dll")] public static extern void dll_get_app_path(byte[] path);

        /// <summary>
        /// Query calls return a pointer to a UTF-16 XML string; DataReader keeps that pointer and
        /// hands it to dll_rs_close when it is closed.
        /// </summary>
        [DllImport("flatfiledatabase.interop.dll", CharSet = CharSet.Ansi)]     public static extern IntPtr dll_select(byte[] db, byte[] sql, byte[] message);
        [DllImport("flatfiledatabase.interop.dll", CharSet = CharSet.Ansi)]     public static extern IntPtr dll_show_databases(byte[] db, byte[] message);
        [DllImport("flatfiledatabase.interop.dll", CharSet = CharSet.Ansi)]     public static extern IntPtr dll_show_function(byte[] db, byte[] sql, byte[] message);
        [DllImport("flatfiledatabase.interop.dll", CharSet = CharSet.Ansi)]     public static extern IntPtr dll_show_functions(byte[] db, byte[] sql, byte[] message);
        [DllImport("flatfiledatabase.interop.dll", CharSet = CharSet.Ansi)]     public static extern IntPtr dll_show_tables(byte[] db, byte[] sql, byte[] message);
        [DllImport("flatfiledatabase.interop.dll", CharSet = CharSet.Ansi)]     public static extern IntPtr dll_show_indexes(byte[] db, byte[] sql, byte[] message);
        [DllImport("flatfiledatabase.interop.dll", CharSet = CharSet.Ansi)]     public static extern IntPtr dll_show_index(byte[] db, byte[] sql, byte[] message);
        [DllImport("flatfiledatabase.interop.dll", CharSet = CharSet.Ansi)]     public static extern IntPtr dll_show_table(byte[] db, byte[] sql, byte[] message);

        /// <summary>
        /// Write and DDL calls return a success flag; for insert, update and delete the message
        /// buffer then carries the number that execute parses.
        /// </summary>
        [DllImport("flatfiledatabase.interop.dll", CharSet = CharSet.Ansi)]     public static extern bool dll_insert(byte[] db, byte[] sql, byte[] message);
        [DllImport("flatfiledatabase.interop.dll", CharSet = CharSet.Ansi)]     public static extern bool dll_update(byte[] db, byte[] sql, byte[] message);
        [DllImport("flatfiledatabase.interop.dll", CharSet = CharSet.Ansi)]     public static extern bool dll_delete(byte[] db, byte[] sql, byte[] message);

        [DllImport("flatfiledatabase.interop.dll", CharSet = CharSet.Ansi)]     public static extern bool dll_create_table(byte[] db, byte[] sql, byte[] message);
        [DllImport("flatfiledatabase.interop.dll", CharSet = CharSet.Ansi)]     public static extern bool dll_create_index(byte[] db, byte[] sql, byte[] message);
        [DllImport("flatfiledatabase.interop.dll", CharSet = CharSet.Ansi)]     public static extern bool dll_create_database(byte[] db, byte[] sql, byte[] message);
        [DllImport("flatfiledatabase.interop.dll", CharSet = CharSet.Ansi)]     public static extern bool dll_create_function(byte[] db, byte[] sql, byte[] message);
        [DllImport("flatfiledatabase.interop.dll", CharSet = CharSet.Ansi)]     public static extern bool dll_change_password(byte[] db, byte[] sql, byte[] message);

        [DllImport("flatfiledatabase.interop.dll", CharSet = CharSet.Ansi)]     public static extern bool dll_drop_table(byte[] db, byte[] sql, byte[] message);
        [DllImport("flatfiledatabase.interop.dll", CharSet = CharSet.Ansi)]     public static extern bool dll_drop_function(byte[] db, byte[] sql, byte[] message);
        [DllImport("flatfiledatabase.interop.dll", CharSet = CharSet.Ansi)]     public static extern bool dll_drop_database(byte[] db, byte[] sql, byte[] message);

        [DllImport("flatfiledatabase.interop.dll")] public static extern void dll_rs_close(IntPtr result_ptr);

        /// <summary>
        /// Runs one read statement at construction and holds the result in memory: colnames and
        /// types are parallel lists with one entry per col element, and each entry of records is
        /// one row of string values in document order.
        /// </summary>
        public class DataReader
        {
            public string db;
            public string password;

            public string message;

            public bool last_return_val = false;

            public long last_insert_id_or_affected_rows = 0;

            /// <summary>
            /// Native result pointer; stays IntPtr.Zero when no native query was called, and close
            /// resets it to zero.
            /// </summary>
            private IntPtr result_ptr = IntPtr.Zero;
            public List<string> colnames = new List<string>();
            public List<string> types = new List<string>();
            public List<List<string>> records = new List<List<string>>();

            public DataReader(string db, string password, string sql)
            {
                this.db = db;
                this.password = password;

                byte[] db1 = Encoding.UTF8.GetBytes(db);
                byte[] msg_out = new byte[1024];
                byte[] sql1 = Encoding.UTF8.GetBytes(sql);

                // Routing looks only at space-separated words, so a leading or doubled space gives
                // empty tokens that match no keyword; e.g. " SELECT x" gives sql_arr[0] == "" and
                // is treated as an invalid command.
                string[] sql_arr = sql.Split(' ');

                bool invalid_command = false;

                if (sql_arr[0].Equals("SELECT", StringComparison.OrdinalIgnoreCase))
                {
                    result_ptr = dll_select(db1, sql1, msg_out);
                }
                else if (sql_arr[0].Equals("SHOW", StringComparison.OrdinalIgnoreCase) && sql_arr.Count() > 1)
                {
                    // SHOW DATABASES uses the one entry point that takes no SQL text; a second
                    // word not listed here calls nothing, so result_ptr stays zero.
                    if (sql_arr[1].Equals("DATABASES", StringComparison.OrdinalIgnoreCase))
                        result_ptr = dll_show_databases(db1, msg_out);

                    else if (sql_arr[1].Equals("TABLES", StringComparison.OrdinalIgnoreCase))
                        result_ptr = dll_show_tables(db1, sql1, msg_out);

                    else if (sql_arr[1].Equals("TABLE", StringComparison.OrdinalIgnoreCase))
                        result_ptr = dll_show_table(db1, sql1, msg_out);

                    else if (sql_arr[1].Equals("FUNCTIONS", StringComparison.OrdinalIgnoreCase))
                        result_ptr = dll_show_functions(db1, sql1, msg_out);

                    else if (sql_arr[1].Equals("FUNCTION", StringComparison.OrdinalIgnoreCase))
                        result_ptr = dll_show_function(db1, sql1, msg_out);

                    else if (sql_arr[1].Equals("INDEXES", StringComparison.OrdinalIgnoreCase))
                        result_ptr = dll_show_indexes(db1, sql1, msg_out);

                    else if (sql_arr[1].Equals("INDEX", StringComparison.OrdinalIgnoreCase))
                        result_ptr = dll_show_index(db1, sql1, msg_out);
                }
                else
                {
                    invalid_command = true;
                }

                string xml_result = "";
                // Marshal.PtrToStringUni returns null for a zero pointer, which is what a SHOW
                // with an unlisted second word produces.
                if(!invalid_command) 
                    xml_result = Marshal.PtrToStringUni(result_ptr);

                // The native side reports failure as the literal text ERROR or as an empty string;
                // any other text is parsed as XML.
                if (!invalid_command && xml_result != "ERROR" && xml_result != "")
                {
                    records.Clear();

                    XmlDocument xmlDoc = new XmlDocument();
                    // With XmlResolver set to null, LoadXml does not fetch external DTDs or
                    // entities referenced by the returned text.
                    xmlDoc.XmlResolver = null;

                    try
                    {
                        // A parse failure is stored in message, but processing continues on the
                        // empty document, so the hasrows check below finds no node and sets
                        // message again.
                        xmlDoc.LoadXml(xml_result);
                    }
                    catch (Exception ex)
                    {
                        message = ex.Message;
                    }


                    XmlNodeList recordslist = xmlDoc.SelectNodes("//root/r");

                    XmlNodeList hasrows = xmlDoc.SelectNodes("//root/hasrows");
                    // Without a hasrows element the result counts as having no rows: message takes
                    // the first message element's text or a fixed fallback, and the constructor
                    // returns before the status buffer is read, leaving colnames, types and
                    // records empty.
                    if (hasrows.Count == 0)
                    {
                        XmlNodeList messagelist = xmlDoc.SelectNodes("//root/message");
                        message = messagelist.Count > 0 ? messagelist.Item(0).InnerText : "There is no rows!";
                        return;
                    }

                    XmlNodeList collist = xmlDoc.SelectNodes("//root/col");
                    for (int i = 0; i < collist.Count; i++)
                    {
                        colnames.Add(collist.Item(i).InnerText);
                        // Each col element is expected to carry a type attribute, which is stored
                        // at the same index as the column name.
                        types.Add(collist.Item(i).Attributes["type"].Value);
                    }

                    for (int i = 0; i < recordslist.Count; i++)
                    {
                        List<string> newrecord = new List<string>();
                        
                        XmlNodeList childnodes = recordslist.Item(i).ChildNodes;
                        for(int j=0;j< childnodes.Count;j++)
                        {
                            // A field element with any attribute is stored as null instead of its
                            // text, so it stays distinct from an element with no attributes and no
                            // text, which gives "".
                            if (childnodes.Item(j).Attributes.Count > 0)
                            {
                                newrecord.Add(null);
                            } else
                            {
                                newrecord.Add(childnodes.Item(j).InnerText);
                            }
                        }

                        records.Add(newrecord);

                        newrecord = null;
                        childnodes = null;
                    }

                    recordslist = null;
                    xmlDoc = null;

                }

                // Status text is taken from the native buffer only on a successful query path;
                // errors and unrouted commands get fixed texts instead.
                if (!invalid_command && xml_result != "ERROR" && xml_result != "")
                {
                    message = get_alphanum(Encoding.Unicode.GetString(msg_out));
                } else {
                    if (invalid_command)
                    {

                        message = "Invalid command!";
                        
                    }
                    else
                    message = "Error!";
                }
            }

            /// <summary>
            /// Releases the native result once; because the pointer is reset, later calls do
            /// nothing. The parsed lists stay readable after closing because they hold managed
            /// strings.
            /// </summary>
            public void close()
            {
                if (result_ptr != IntPtr.Zero)
                {
                    dll_rs_close(result_ptr);
                    result_ptr = IntPtr.Zero;
                }
            }

            /// <summary>
            /// Keeps the prefix of pval made of ASCII letters, digits, space, comma, period,
            /// exclamation mark and colon, stopping at the first other character; e.g. "Found: 3
            /// rows.\0\0" returns "Found: 3 rows.", which drops the trailing NULs of the 1024-byte
            /// buffer.
            /// </summary>
            private string get_alphanum(string pval)
            {
                string pstr = "";

                for (int i = 0; i < pval.Length; i++)
                {
                    string substr = pval.Substring(i, 1);
                    if(!substr.IsAlphaNumeric() && substr != " " && substr != "," && substr != "." && substr != "!" && substr != ":")
                    {
                        break;
                    }

                    pstr += substr;

                }
                return pstr;
            }

            /// <summary>
            /// Escapes XML special characters by setting InnerText and reading InnerXml; e.g.
            /// "a&lt;b" becomes "a&amp;lt;b".
            /// </summary>
            private string XmlEscape(string unescaped)
            {
                XmlDocument doc = new XmlDocument();
                XmlElement node = doc.CreateElement("root");
                node.InnerText = unescaped;
                return node.InnerXml;
            }

            /// <summary>
            /// Reverses XmlEscape; text that is not well-formed XML content makes the InnerXml
            /// assignment throw.
            /// </summary>
            private string XmlUnescape(string escaped)
            {
                XmlDocument doc = new XmlDocument();
                XmlElement node = doc.CreateElement("root");
                node.InnerXml = escaped;
                return node.InnerText;
            }

        }

        /// <summary>
        /// dll_init must run before dll_login so that the library is set up from path; the login
        /// result becomes last_return_val and its status text becomes message.
        /// </summary>
        public FlatFileDatabaseCommandV1(string db, string password, string path)
        {
            this.db = db;
            this.password = password;

            dll_init(Encoding.UTF8.GetBytes(path)); 

            byte[] db1 = Encoding.UTF8.GetBytes(db);
            byte[] pass1 = Encoding.UTF8.GetBytes(password);
            byte[] msg_out = new byte[1024];

            this.last_return_val = dll_login(db1, pass1, msg_out);
            this.message = get_alphanum(Encoding.Unicode.GetString(msg_out));
        }

        /// <summary>
        /// Reads three values from the native library into zeroed 1024-byte buffers, decodes each
        /// as UTF-16, strips trailing NULs, and joins them with newlines in the order p_fullname,
        /// p_licencenumber, p_valid.
        /// </summary>
        public string print_licence_info()
        {
            byte[] p_fullname = new byte[1024]; Array.Clear(p_fullname, 0, p_fullname.Length);
            byte[] p_licencenumber = new byte[1024]; Array.Clear(p_licencenumber, 0, p_licencenumber.Length);
            byte[] p_valid = new byte[1024]; Array.Clear(p_valid, 0, p_valid.Length);

            dll_print_licence_info(p_fullname, p_licencenumber, p_valid);

            return (Encoding.Unicode.GetString(p_fullname).TrimEnd('\0') + '\n' +
                    Encoding.Unicode.GetString(p_licencenumber).TrimEnd('\0') + '\n' +
                    Encoding.Unicode.GetString(p_valid).TrimEnd('\0'));
        }

        /// <summary>
        /// The path comes back NUL-padded in a 4096-byte buffer and, unlike the message buffers, is
        /// decoded as UTF-8.
        /// </summary>
        public string get_app_path()
        {
            byte[] path = new byte[4096];

            dll_get_app_path(path);

            return (Encoding.UTF8.GetString(path).TrimEnd('\0'));
        }

        public void unload()
        {
            dll_unload();
        }

        /// <summary>
        /// Each call builds a separate DataReader that runs sql at once; the caller must call close
        /// on it to release the native result.
        /// </summary>
        public DataReader execute_reader(string sql)
        {
            return new DataReader(db, password, sql);
        }

        /// <summary>
        /// Routes sql by its first one or two space-separated words; CREATE and DROP need at least
        /// three words, and CHANGE needs PASSWORD as the second word. Returns the native success
        /// flag, or false with message "Invalid command!" when no route matches.
        /// </summary>
        public bool execute(string sql)
        {
            string[] sql_arr = sql.Split(' ');

            byte[] db1 = Encoding.UTF8.GetBytes(db);
            byte[] msg_out = new byte[1024];
            byte[] sql1 = Encoding.UTF8.GetBytes(sql);
            
            // Marks statements whose success message is a number to store in
            // last_insert_id_or_affected_rows.
            bool returns_id_or_rows = false;
            // null marks that no local error text was set, so the native status buffer is decoded
            // below.
            this.message = null;

            if (sql_arr[0].Equals("INSERT", StringComparison.OrdinalIgnoreCase))
            {
                this.last_return_val = dll_insert(db1, sql1, msg_out);
                returns_id_or_rows = true;
            }
            else if (sql_arr[0].Equals("UPDATE", StringComparison.OrdinalIgnoreCase))
            {
                this.last_return_val = dll_update(db1, sql1, msg_out);
                returns_id_or_rows = true;
            }
            else if (sql_arr[0].Equals("DELETE", StringComparison.OrdinalIgnoreCase))
            {
                this.last_return_val = dll_delete(db1, sql1, msg_out);
                returns_id_or_rows = true;
            }
            else if (sql_arr[0].Equals("CREATE", StringComparison.OrdinalIgnoreCase) && sql_arr.Count() > 2)
            {
                if (sql_arr[1].Equals("DATABASE", StringComparison.OrdinalIgnoreCase))
                {
                    this.last_return_val = dll_create_database(db1, sql1, msg_out);
                }
                else if (sql_arr[1].Equals("TABLE", StringComparison.OrdinalIgnoreCase))
                {
                    this.last_return_val = dll_create_table(db1, sql1, msg_out);
                }
                else if (sql_arr[1].Equals("INDEX", StringComparison.OrdinalIgnoreCase) || sql_arr[1].Equals("UNIQUE", StringComparison.OrdinalIgnoreCase))
                {
                    // Both CREATE INDEX and CREATE UNIQUE go to the index entry point.
                    this.last_return_val = dll_create_index(db1, sql1, msg_out);
                }
                else if (sql_arr[1].Equals("FUNCTION", StringComparison.OrdinalIgnoreCase))
                {
                    this.last_return_val = dll_create_function(db1, sql1, msg_out);
                }
                else
                {
                    this.message = "Invalid command!";
                    this.last_return_val = false;
                }
            }
            else if (sql_arr[0].Equals("DROP", StringComparison.OrdinalIgnoreCase) && sql_arr.Count() > 2)
            {
                if (sql_arr[1].Equals("DATABASE", StringComparison.OrdinalIgnoreCase))
                {
                    this.last_return_val = dll_drop_database(db1, sql1, msg_out);
                }
                else if (sql_arr[1].Equals("TABLE", StringComparison.OrdinalIgnoreCase))
                {
                    this.last_return_val = dll_drop_table(db1, sql1, msg_out);
                }
                else if (sql_arr[1].Equals("FUNCTION", StringComparison.OrdinalIgnoreCase))
                {
                    this.last_return_val = dll_drop_function(db1, sql1, msg_out);
                }
                else
                {
                    this.message = "Invalid command!";
                    this.last_return_val = false;
                }

            } else if (sql_arr[0].Equals("CHANGE", StringComparison.OrdinalIgnoreCase) && sql_arr.Count() > 1 && sql_arr[1].Equals("PASSWORD", StringComparison.OrdinalIgnoreCase) ){

                this.last_return_val = dll_change_password(db1, sql1, msg_out);

            }
            else
            {
                this.message = "Invalid command!";
                this.last_return_val = false;
            }

            if (this.message == null)
            {
                this.message = get_alphanum(Encoding.Unicode.GetString(msg_out));
            }

            // On success the trimmed message must be a plain integer; e.g. "5" stores 5, while
            // empty or non-digit text makes Convert.ToInt64 throw FormatException.
            if (this.last_return_val)
            {
                if (returns_id_or_rows)
                {
                    this.last_insert_id_or_affected_rows = Convert.ToInt64(this.message);
                }

            }


            return (this.last_return_val);

        }

        /// <summary>
        /// Keeps the prefix made of ASCII letters, digits and spaces, so any punctuation ends the
        /// text; e.g. "12\0\0" gives "12" for Convert.ToInt64, and "Login OK." gives "Login OK".
        /// </summary>
        private string get_alphanum(string pval)
        {
            string pstr = "";

            for(int i=0;i< pval.Length;i++)
            {
                if(!pval.Substring(i,1).IsAlphaNumeric() && pval.Substring(i,1) != " ")
                {
                    return (pstr);
                }

                pstr += pval.Substring(i, 1);
                    
            }
            return (pstr);
        }

        /// <summary>
        /// Same InnerText/InnerXml escaping as the DataReader helper.
        /// </summary>
        private string XmlEscape(string unescaped)
        {
            XmlDocument doc = new XmlDocument();
            XmlElement node = doc.CreateElement("root");
            node.InnerText = unescaped;
            return node.InnerXml;
        }

        private string XmlUnescape(string escaped)
        {
            XmlDocument doc = new XmlDocument();
            XmlElement node = doc.CreateElement("root");
            node.InnerXml = escaped;
            return node.InnerText;
        }

    }
}
