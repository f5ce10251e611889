/*
 * Loads configuration from encrypted data files in the working directory into one shared
 * SystemConfig and a list of test models. LoadConfiguration fixes the order: error-code messages
 * first, because the test-sequence loader resolves its text through that table, then products,
 * then test sequences, then ECM codes from a plain XML file, which attach only to products already
 * loaded. Each encrypted file goes through LoadEncryptedXml, which decrypts it with the shared
 * Cipher and retries parsing. Callers then read results through GetTestModels, TranslateMessage,
 * GetProductIds, GetConfigFileForPhase and GetLicenseServerLocation.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using AsyncLogging;
using CalleVia;
using CalleVia.DataModel;
using QualaTo;
using Options;

namespace TestConfigLoader
{
    internal sealed class ConfigLoader : IDisposable
    {
        /// <summary>
        /// Holds the single object handed out by GetInstance; it is created on the first call.
        /// </summary>
        private static volatile ConfigLoader instance;

        /// <summary>
        /// Decrypts every data file read by LoadEncryptedXml; it is released by Dispose() but not
        /// by the finalizer.
        /// </summary>
        public readonly RSAES_PKCS15 Cipher;

        /// <summary>
        /// Turns each child of a VehicleCheck or SystemCheck element into an ECMTestStep.
        /// </summary>
        private readonly TestStepFactory<ECMTestStep> ecmStepFactory;

        /// <summary>
        /// Turns each child of a VSCPrecondition element into a PreconditionParameter step.
        /// </summary>
        private readonly TestStepFactory<PreconditionParameter> preconditionFactory;

        private string configFilePath;

        private SystemConfig systemConfig;

        private List<SELVENIXTestModel> testModels;

        public static string GetCommonDataRoot()
        {
            // Ends with a backslash, so a file name can be appended directly.
            return Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\devSELVENIX\\Configurations\\";
        }

        public static string GetSecondaryDataRoot()
        {
            // Returns the full path of a file in the configurations folder, not a folder.
            return Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\devSELVENIX\\Configurations\\EDMData_History.xml";
        }

        public static string GetTertiaryDataRoot()
        {
            // Returns the full path of a file in the same folder as GetSecondaryDataRoot.
            return Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\devSELVENIX\\Configurations\\User.config";
        }

        /// <summary>
        /// Path starts with a backslash and has no drive or CommonApplicationData prefix, so the
        /// caller must prepend a root. The stamp is 14 digits: month, day, four-digit year, hour
        /// of the 24-hour clock, minute, second.
        /// </summary>
        public static string BuildTimestampedPath()
        {
            return "\\devSELVENIX\\Configurations\\EDMData_" + DateTime.Now.ToString("MMddyyyyHHmmss", CultureInfo.InvariantCulture) + ".xml";
        }

        public static string BuildTimestampedRootPath()
        {
            // Unlike BuildTimestampedPath, this path already begins with the CommonApplicationData
            // folder and can be used as is.
            return GetCommonDataRoot() + "\\EDMData_" + DateTime.Now.ToString("MMddyyyyHHmmss", CultureInfo.InvariantCulture) + ".xml";
        }

        public void SetConfigFilePath(string path)
        {
            configFilePath = path;
        }

        public string GetConfigFilePath()
        {
            return configFilePath;
        }

        public static ConfigLoader GetInstance()
        {
            // The first call builds the instance; every later call returns that same object.
            return instance ?? (instance = new ConfigLoader());
        }

        private SystemConfig GetSystemConfig()
        {
            return systemConfig;
        }

        private void SetSystemConfig(SystemConfig config)
        {
            systemConfig = config;
        }

        public List<SELVENIXTestModel> GetTestModels()
        {
            return testModels;
        }

        private void SetTestModels(List<SELVENIXTestModel> value)
        {
            testModels = value;
        }

        /// <summary>
        /// Starts with an empty config and an empty model list, so the loaders can add to them
        /// without null checks.
        /// </summary>
        private ConfigLoader()
        {
            SetSystemConfig(new SystemConfig());
            SetTestModels(new List<SELVENIXTestModel>());
            Cipher = new RSAES_PKCS15();
            ecmStepFactory = new TestStepFactory<ECMTestStep>();
            preconditionFactory = new TestStepFactory<PreconditionParameter>();
        }

        ~ConfigLoader()
        {
            // Passes false so the finalizer does not touch the managed Cipher.
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The Cipher is released only on the explicit Dispose path.
                Cipher.Dispose();
            }
        }

        public bool LoadConfiguration()
        {
            bool result;
            try
            {
                // Error codes must load before the test sequence, whose text fields are resolved
                // through the message table.
                result = LoadErrorCodes();
                // Uses &= rather than && so every loader still runs after an earlier one fails;
                // the overall result is true only when all succeed.
                result &= LoadProductInfo();
                result &= LoadTestSequence();
                // This file is read as plain XML, not decrypted; if it is missing the result is
                // false, but data loaded by the earlier steps stays.
                if (File.Exists("availableECM.xml"))
                {
                    XmlDocument xmlDocument = new XmlDocument();
                    // A null resolver stops the document from fetching external DTDs or entities.
                    xmlDocument.XmlResolver = null;
                    xmlDocument.Load("availableECM.xml");
                    XmlNodeList xmlNodeList = xmlDocument.SelectNodes("EM2/ECM");
                    if (xmlNodeList != null)
                    {
                        foreach (XmlNode xmlNode in xmlNodeList)
                        {
                            // Codes for product names not already loaded from ProductName.dat are
                            // dropped; a node without a name attribute throws, and the catch below
                            // turns that into false.
                            if (xmlNode.Attributes != null && GetSystemConfig().ProductID.ContainsKey(xmlNode.Attributes["name"].Value))
                            {
                                GetSystemConfig().ProductID[xmlNode.Attributes["name"].Value].ECMCode.Add(xmlNode.InnerText);
                            }
                        }
                    }
                }
                else
                {
                    result = false;
                }
            }
            catch
            {
                // Any exception makes the result false, while everything added before the failure
                // stays in place.
                result = false;
            }
            return result;
        }

        private bool LoadErrorCodes()
        {
            try
            {
                XmlDocument document = LoadEncryptedXml("ErrorCode.dat");
                // Null means the file was missing or could not be parsed in any of the retries.
                if (document == null)
                    return false;
                XmlNodeList xmlNodeList = document.SelectNodes("ErrorCodeLib/Message");
                if (xmlNodeList != null)
                {
                    foreach (XmlNode xmlNode in xmlNodeList)
                    {
                        // On duplicate message names the first text is kept and later ones are
                        // ignored.
                        if (xmlNode.Attributes != null && !GetSystemConfig().MessageLookup.ContainsKey(xmlNode.Attributes["name"].Value))
                        {
                            GetSystemConfig().MessageLookup.Add(xmlNode.Attributes["name"].Value, xmlNode.InnerText);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                AsyncLogger.GetInstance().Log("loadtslib -- ", OptionState.None, ex);
                // Messages added before the exception remain in the table.
                return false;
            }
            return true;
        }

        /// <summary>
        /// Builds one SELVENIXTestModel per TestSequence element that has children. If an exception
        /// occurs, models added so far stay in the list, the one being built is dropped, and the
        /// result is false.
        /// </summary>
        private bool LoadTestSequence()
        {
            bool result;
            try
            {
                XmlDocument document = LoadEncryptedXml("TestSequence.dat");
                if (document == null)
                {
                    result = false;
                }
                else
                {
                    XmlNodeList xmlNodeList = document.SelectNodes("BBTScript/LicenseString");
                    if (xmlNodeList != null)
                    {
                        // If several LicenseString elements exist, the last one overwrites the
                        // others.
                        foreach (XmlNode xmlNode in xmlNodeList)
                        {
                            GetSystemConfig().LicenseInfoString = xmlNode.InnerText;
                        }
                    }
                    xmlNodeList = document.SelectNodes("BBTScript/TestSequence");
                    foreach (XmlNode sequenceNode in xmlNodeList)
                    {
                        if (sequenceNode.HasChildNodes)
                        {
                            SELVENIXTestModel selveNixTestModel = new SELVENIXTestModel();
                            foreach (XmlNode elementNode in sequenceNode.ChildNodes)
                            {
                                // Element names not listed below are ignored.
                                switch (elementNode.Name)
                                {
                                    case "testID":
                                        selveNixTestModel.TestID = elementNode.InnerText;
                                        break;
                                    case "description":
                                        // Text elements hold message keys, not display text; an
                                        // unknown key logs and stores an empty string.
                                        selveNixTestModel.ButtonText = LookupMessage(elementNode.InnerText);
                                        break;
                                    case "name":
                                        selveNixTestModel.TestName = LookupMessage(elementNode.InnerText);
                                        break;
                                    case "productSupported":
                                        // Split keeps surrounding spaces, so "A, B" gives "A" and
                                        // " B".
                                        selveNixTestModel.ProductSupported = elementNode.InnerText.Split(new char[] { ',' });
                                        break;
                                    case "testDescription":
                                        selveNixTestModel.TestDescription = LookupMessage(elementNode.InnerText);
                                        break;
                                    case "testInstruction":
                                        selveNixTestModel.TestInstruction = LookupMessage(elementNode.InnerText);
                                        break;
                                    case "testWarning":
                                        selveNixTestModel.TestWarning = LookupMessage(elementNode.InnerText);
                                        break;
                                    case "faultCodeList":
                                        selveNixTestModel.SetFaultCodeList(elementNode.InnerText);
                                        break;
                                    case "dropDownList":
                                        // Options are appended, so repeated dropDownList elements
                                        // add to one list, while scalar fields such as testID are
                                        // overwritten by a later element.
                                        if (elementNode.HasChildNodes)
                                        {
                                            foreach (XmlNode optionNode in elementNode.ChildNodes)
                                            {
                                                selveNixTestModel.DropDownList.Add(LookupMessage(optionNode.Attributes["name"].Value));
                                            }
                                        }
                                        break;
                                    case "EDMInfo":
                                        if (elementNode.HasChildNodes)
                                        {
                                            foreach (XmlNode edmNode in elementNode.ChildNodes)
                                            {
                                                if (edmNode.Name == "Parameter")
                                                {
                                                    // A later Parameter element replaces the earlier
                                                    // list instead of adding to it.
                                                    selveNixTestModel.EDMParaList = edmNode.InnerText.Split(new char[] { ',' });
                                                }
                                                else if (edmNode.Name == "Outfile")
                                                {
                                                    // The prefix is the application base directory, then
                                                    // "\data\", then the element text.
                                                    selveNixTestModel.EdmOutputFilePrefix = AppDomain.CurrentDomain.BaseDirectory + "\\data\\" + edmNode.InnerText;
                                                }
                                            }
                                        }
                                        break;
                                    // Both check kinds share one handler, and their steps go into
                                    // the same sequence as precondition steps, in document order.
                                    case "VehicleCheck":
                                    case "SystemCheck":
                                        if (elementNode.HasChildNodes)
                                        {
                                            foreach (XmlNode checkNode in elementNode.ChildNodes)
                                            {
                                                // Each child node is passed to the ECMTestStep
                                                // constructor through the factory.
                                                selveNixTestModel.AddStep(ecmStepFactory.CreateTestStep(checkNode));
                                            }
                                        }
                                        break;
                                    case "VSCPrecondition":
                                        if (elementNode.HasChildNodes)
                                        {
                                            foreach (XmlNode preconditionNode in elementNode.ChildNodes)
                                            {
                                                selveNixTestModel.AddStep(preconditionFactory.CreateTestStep(preconditionNode));
                                            }
                                        }
                                        break;
                                }
                            }
                            GetTestModels().Add(selveNixTestModel);
                        }
                    }
                    result = true;
                }
            }
            catch (Exception ex)
            {
                AsyncLogger.GetInstance().Log("LoadTestSeq -- ", OptionState.None, ex);
                result = false;
            }
            return result;
        }

        private XmlDocument LoadEncryptedXml(string fileName)
        {
            if (!File.Exists(fileName))
            {
                AsyncLogger.GetInstance().Log("Data file missing from disk. " + fileName, OptionState.None, null);
                return null;
            }
            XmlDocument xmlDocument = new XmlDocument();
            xmlDocument.XmlResolver = null;
            // The stream and reader stay open across all attempts and are closed once the loop
            // ends.
            using (FileStream fileStream = new FileStream(fileName, FileMode.Open, FileAccess.Read))
            {
                using (StreamReader streamReader = new StreamReader(fileStream))
                {
                    // Each attempt rewinds the stream, decrypts the whole file again and tries to
                    // parse it; the loop stops at the first successful parse.
                    int attempts = 0;
                    while (attempts < 10)
                    {
                        fileStream.Position = 0L;
                        // Exceptions from Decrypt are not caught here and reach the calling
                        // loader's catch.
                        string text = Cipher.Decrypt(streamReader.ReadToEnd());
                        if (!text.StartsWith("<?xml"))
                        {
                            // The text up to and including the first "</" is replaced with
                            // "<?xml", and String.Replace changes every occurrence of that prefix;
                            // for example "ab</x" becomes "<?xmlx". Without "</" IndexOf gives -1,
                            // so the prefix is just the first character.
                            text = text.Replace(text.Substring(0, text.IndexOf("</", StringComparison.Ordinal) + 2), "<?xml");
                        }
                        try
                        {
                            xmlDocument.LoadXml(text);
                            break;
                        }
                        catch (Exception exp)
                        {
                            AsyncLogger.GetInstance().Log(exp.Message, OptionState.None, null);
                            attempts++;
                        }
                    }
                    // The counter reaches 10 only when every parse attempt failed, and the caller
                    // then gets null.
                    if (attempts == 10)
                    {
                        xmlDocument = null;
                        AsyncLogger.GetInstance().Log("Failed to Open " + fileName, OptionState.None, null);
                    }
                }
            }
            return xmlDocument;
        }

        private bool LoadProductInfo()
        {
            bool result = false;
            try
            {
                XmlDocument document = LoadEncryptedXml("ProductName.dat");
                if (document != null)
                {
                    XmlNodeList xmlNodeList = document.SelectNodes("ProductInfo/Product");
                    if (xmlNodeList != null)
                    {
                        foreach (XmlNode xmlNode in xmlNodeList)
                        {
                            if (xmlNode.Attributes != null)
                            {
                                // A product without a name attribute throws here, which ends the
                                // load with false.
                                string productName = xmlNode.Attributes["name"].Value;
                                // On duplicate product names the first entry wins, and the later
                                // product's phases are skipped too.
                                if (!GetSystemConfig().ProductID.ContainsKey(productName))
                                {
                                    // The product is added before its phases are parsed, so a bad
                                    // phase leaves it in the table with a partial calibration
                                    // list.
                                    GetSystemConfig().ProductID.Add(productName, new ProductIDInfo());
                                    if (xmlNode.HasChildNodes)
                                    {
                                        foreach (XmlNode phaseNode in xmlNode.ChildNodes)
                                        {
                                            // Child nodes that have no attribute collection, such
                                            // as text or comments, are skipped.
                                            if (phaseNode.Attributes != null)
                                            {
                                                // phaseNumber must be an integer in invariant
                                                // format; anything else throws FormatException,
                                                // which the catch turns into false.
                                                GetSystemConfig().ProductID[productName].Calibration.Add(new CalibrationPhase(int.Parse(phaseNode.Attributes["phaseNumber"].Value, CultureInfo.InvariantCulture), phaseNode.Attributes["configFile"].Value));
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                    // An empty or product-free document still counts as success.
                    result = true;
                }
            }
            catch (Exception ex)
            {
                AsyncLogger.GetInstance().Log("LoadProductInfo -- ", OptionState.None, ex);
                result = false;
            }
            return result;
        }

        internal string TranslateMessage(string key)
        {
            // Gives other classes the same lookup used while loading, including the log entry and
            // empty result for an unknown key.
            return LookupMessage(key);
        }

        private string LookupMessage(string key)
        {
            // A missing key is logged and yields an empty string instead of throwing.
            if (GetSystemConfig().MessageLookup.ContainsKey(key))
            {
                return GetSystemConfig().MessageLookup[key];
            }
            AsyncLogger.GetInstance().Log("Key does not exists in the lookup table: " + key, OptionState.None, null);
            return string.Empty;
        }

        internal string GetLicenseServerLocation()
        {
            // Empty until a license string with at least four comma-separated fields has been
            // loaded.
            return GetSystemConfig().LicenseServerLocation;
        }

        internal IEnumerable<string> GetProductIds()
        {
            // ToList copies the keys, so the caller gets a snapshot that later loads do not
            // change.
            return GetSystemConfig().ProductID.Keys.ToList();
        }

        internal string GetConfigFileForPhase(string productId, int phaseNumber)
        {
            string result = string.Empty;
            // An unknown productId throws KeyNotFoundException from the dictionary indexer; the
            // first phase with a matching number wins, and no match returns an empty string.
            foreach (CalibrationPhase calibrationPhase in GetSystemConfig().ProductID[productId].Calibration)
            {
                if (calibrationPhase.PhaseNumber == phaseNumber)
                {
                    result = calibrationPhase.ConfigFile;
                    break;
                }
            }
            return result;
        }
    }
}
