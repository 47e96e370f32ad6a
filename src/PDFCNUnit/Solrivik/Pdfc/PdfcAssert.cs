using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Xml;
using NUnit.Framework;
namespace PDFCNUnit.Solrivik.Pdfc{
    /// <summary>
    /// An assert utility
    /// </summary>
    public static class PdfcAssert
    {
        /// <summary>
        /// Setup of the comparators server 
        /// </summary>
        private static PdfcServerInfo server = new PdfcServerInfo();

        /// <summary>
        /// Configuration items (optional)
        /// </summary>
        private static Dictionary<string, string> configuration = null;

        /// <summary>
        /// Configuration name or ID 
        /// </summary>
        private static string configurationName = null;

        /// <summary>
        /// Set the optional PDFC properties configuration file or a server side configured configuration name / GUID
        /// </summary>
        /// <param name="configName">comparator configuration properties file name or name / GUID</param>
        public static void SetPdfcConfiguration(string configName)
        {
            // A null name clears the dictionary configuration but leaves any configuration name in
            // place.
            if(configName == null) {
                configuration = null;
            } else if (File.Exists(configName)) {
                Dictionary<string,string> tmp = new Dictionary<string, string>();
                    XmlDocument doc = new XmlDocument();
                    // A null resolver prevents the loader from fetching external DTDs or entities
                    // referenced by the file.
                    doc.XmlResolver = null;
                    doc.Load(configName);
                    XmlNode props = doc.SelectSingleNode("properties");
                    foreach(XmlNode entry in props.SelectNodes("entry")) {
                        // Add throws on a duplicate key, so each key may appear only once in the
                        // file.
                        tmp.Add(entry.Attributes.GetNamedItem("key").Value, entry.InnerText);
                    }
                    string logLevel;
                    tmp.TryGetValue("LOG_LEVEL", out logLevel);
                    if (logLevel != null) {
                   // The log level values "OFF" and "ALL" are mapped to "STATUS" and "DEBUG"
                   // before sending. Other values pass through unchanged.
                   if("OFF".Equals(logLevel)) {
                       logLevel = "STATUS";    
                   }
                   if("ALL".Equals(logLevel)) {
                       logLevel = "DEBUG";    
                   }
                   tmp["LOG_LEVEL"] = logLevel;
                    }
                   // A loaded file replaces any previously set name, so only one of the two kinds
                   // of configuration is active at a time.
                   configuration = tmp;
                   configurationName = null;
        }  else {
            // A name replaces any dictionary configuration, as a loaded file replaces a name.
            configurationName = configName;
            configuration = null;
        }
        }        
        
        /// <summary>
        /// Set the server side configuration name or ID
        /// </summary>
        /// <param name="nameOrID">configuration name or GUID on the server</param>
        public static void SetPdfcConfigurationWithName(string nameOrID)
        {
            // Selecting a name discards any dictionary configuration, which would otherwise take
            // precedence in TestEquality.
            configurationName = nameOrID;
            configuration = null;
        }
        
        /// <summary>
        /// Set the optional PDFC properties configuration as a plain dictionary with (key,value) pairs.
        /// </summary>
        /// <param name="settings">comparator configuration properties</param>
        public static void SetPdfcConfiguration(Dictionary<string,string> settings)
        {
            // The name is left as is. A non-null dictionary still wins over it when the comparison
            // runs.
            configuration = settings;    
        }
        
        /// <summary>
        /// Set an alternative service location 
        /// </summary>
        /// <param name="servicePath">new location of comparator service</param>
        public static void SetServicePath(String servicePath)
        {
            server.SetServicePath(servicePath);
        }
        
        /// <summary>
        /// Set the tracing level. The default is 'ERROR'
        /// </summary>
        /// <param name="level"></param>
        public static void SetLogLevel(SourceLevels level)
        {
            server.SetLogLevel(level);
        }

        /// <summary>
        /// Set credentials for authentication and authorization
        /// </summary>
        /// <param name="user">user name</param>
        /// <param name="password">password</param>
        public static void SetCredentials(String user, String password)
        {
            server.SetCredentials(user, password);
        }
        
        private static void TestEquality(string message, PdfData expected, PdfData actual, bool expectEquality)
        {
            // Assert.Fail throws, so the code below runs only when both inputs are set.
            if(expected == null) {
                Assert.Fail("The 'expected' file is not set.");
            }
            if (actual == null) {
                Assert.Fail("The 'actual' file is not set.");
            }
            RPCClient client = new RPCClient();
            try {
                // Settings are static and shared by every assertion. Each call gets a new client
                // but the same server info.
                client.serverInfo = server;
                // A dictionary configuration takes precedence over a configuration name. Only one
                // of them is handed to the client.
                if(configuration != null) {
                    client.configuration = configuration;
                } else {
                    client.configurationName = configurationName;
                }
                client.actual = actual;
                client.expected = expected;
                try {
                    int result = client.RunComparison();
                    Exception exc = client.error;
                    // A negative result with a recorded error becomes a test failure carrying the
                    // error's message, not a count comparison.
                    if( result < 0 && exc != null) {
                       throw new AssertionException(exc.Message);
                    }
                    if (expectEquality) {
                        // A result of 0 means no differences. Any other value counts as "not
                        // equal".
                        Assert.AreEqual(0, result, message);
                    } else {
                        Assert.AreNotEqual(0, result, message);
                    }
                } catch (IOException) {
                    // After an I/O failure the server is sent a CANCEL before the exception is
                    // rethrown as an assertion failure below.
                    client.Cancel();
                    throw;
                }

            } catch (IOException exc) {
                throw new AssertionException(exc.Message);
            }
        }
        
        /// <summary>
        /// Assert the the PDF file for 'actual' has the same visible
        /// representation as the one of 'expected'
        /// </summary>
        /// <param name="expected">The PDF file expected</param>
        /// <param name="actual">The file that should be tested against the expected one</param>
        public static void AssertPdfEquals(string message, string expected, string actual)
        {
            // Missing files are reported as FileNotFoundException, not as assertion failures.
            if (!File.Exists(expected)) {
                throw new FileNotFoundException("The expected file '"+expected+"' was not found!");
            }
            if(!File.Exists(actual)) {
                throw new FileNotFoundException("The actual file '"+actual+"' was not found!");
            }            
            TestEquality(message, new PdfData(expected),new PdfData(actual),true);
        }
        
        /// <summary>
        /// Assert the the PDF file for 'actual' has the same visible
        /// representation as the one of 'expected'
        /// </summary>
        /// <param name="expected">The PDF file expected</param>
        /// <param name="actual">The file that should be tested against the expected one</param>
         public static void AssertPdfEquals(string expected, string actual)
        {
            AssertPdfEquals(null, expected, actual);
        }
         
        /// <summary>
        /// Assert the the PDF file for 'actual' has the same visible
        /// representation as the one of 'expected'
        /// </summary>
        /// <param name="expected">The PDF file expected</param>
        /// <param name="actual">The file that should be tested against the expected one</param>
        public static void AssertPdfEquals(Uri expected, Uri actual)
        {
            AssertPdfEquals(null,expected, actual);
        }

        /// <summary>
        /// Assert the the PDF file for 'actual' has the same visible
        /// representation as the one of 'expected'
        /// </summary>
        /// <param name="expected">The PDF file expected</param>
        /// <param name="actual">The file that should be tested against the expected one</param>
        public static void AssertPdfEquals(String message, FileStream expected, FileStream actual)
        {
            // The suffixes keep the two upload names different even when both streams come from
            // the same file.
            TestEquality(message, new PdfData(expected.Name + "expected",expected),new PdfData(actual.Name + "actual", actual),true);
        }
        
        /// <summary>
        /// Assert the the PDF file for 'actual' has the same visible
        /// representation as the one of 'expected'
        /// </summary>
        /// <param name="expected">The PDF file expected</param>
        /// <param name="actual">The file that should be tested against the expected one</param>
        public static void AssertPdfEquals(FileStream expected, FileStream actual)
        {
            AssertPdfEquals(null,expected, actual);
        }
        
        /// <summary>
        /// Assert the the PDF file for 'actual' has the same visible
        /// representation as the one of 'expected'
        /// </summary>
        /// <param name="expected">The PDF file expected</param>
        /// <param name="actual">The file that should be tested against the expected one</param>
        public static void AssertPdfEquals(String message, Uri expected, Uri actual)
        {
            TestEquality(message, new PdfData(expected),new PdfData(actual),true);
        }
        
        /// <summary>
        /// Assert the the PDF file for 'actual' has not the same visible
        /// representation as the one of 'expected'
        /// </summary>
        /// <param name="expected">The PDF file expected</param>
        /// <param name="actual">The file that should be tested against the expected one</param>
        public static void AssertPdfNotEquals(string expected, string actual)
        {
            AssertPdfNotEquals(null, expected, actual);
        }
        
        /// <summary>
        /// Assert the the PDF file for 'actual' has not the same visible
        /// representation as the one of 'expected'
        /// </summary>
        /// <param name="expected">The PDF file expected</param>
        /// <param name="actual">The file that should be tested against the expected one</param>
        public static void AssertPdfNotEquals(String message, string expected, string actual)
        {
            // Unlike AssertPdfEquals, this overload does not check that the files exist first.
            TestEquality(message, new PdfData(expected),new PdfData(actual),false);
        }
    }
}
