/*
 * Merges controller configuration XML from a backup folder into the current local configuration
 * and writes the results to Backup\SMC\ConfigMerge. MergeConfigFiles first copies the local Config
 * files there. For each backup XML file, it then looks for a local file with the same base name
 * and the same Data type attribute, or failing that a template of that type. MergeConfigFile then
 * writes the backup's attribute and text values into that content, and the result is saved under
 * the backup file's name. MergeConfigFile tracks position with a stack of open element names and a
 * per parent-and-child counter, whose index WriteToXML uses to pick among like-named elements.
 */
namespace SMCServerLoader
{

    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Xml;
    using System.Globalization;
    using System.IO;
    using System.Text;
    using LorneLor.ECUtilsMain;

    class ConfigFiles
    {
        /// <summary>
        /// Numeric codes for each fixed-data kind; iFixDataType lists them in a fixed order.
        /// </summary>
        public enum eFixDataType
        {
            ADMIN = 10,
            CONTROL = 5,
            LENS = 2,
            LASER = 6,
            USER = 15,
            CORRECTION = 13,
            PERFORMANCE = 16,
            SERVO = 32,
            SCANPACK = 33,
            POLYGON = 12,
            MOTION = 34,
            SYNCMASTER = 11
        };

        private ECUtils oECUtils;

        public ConfigFiles(ECUtils poECUtils)
        {
            oECUtils = poECUtils;
        }

        /// <summary>
        /// The index must be 0 to FIXEDDATACOUNT-1, or the array access throws. The same index in
        /// TemplateStorageName gives that kind's template, e.g. 2 gives LENS and LensGeneric.xml.
        /// </summary>
        public eFixDataType FixDataType(int i)
        {
            return (eFixDataType)iFixDataType[i];
        }

        public string TemplateStorageName(int i)
        {
            return strTemplateStorageName[i];
        }

        CultureInfo usCulture = new System.Globalization.CultureInfo("en-US", false);


        public const int FIXEDDATACOUNT = 12;
        /// <summary>
        /// iFixDataType and strTemplateStorageName are parallel arrays, so their order and length
        /// must stay matched.
        /// </summary>
        static int[] iFixDataType = new int[FIXEDDATACOUNT] {
            (int)eFixDataType.ADMIN,
            (int)eFixDataType.CONTROL,
            (int)eFixDataType.LENS,
            (int)eFixDataType.LASER,
            (int)eFixDataType.USER,
            (int)eFixDataType.CORRECTION,
            (int)eFixDataType.PERFORMANCE,
            (int)eFixDataType.SERVO,
            (int)eFixDataType.SCANPACK,
            (int)eFixDataType.POLYGON,
            (int)eFixDataType.MOTION,
            (int)eFixDataType.SYNCMASTER
        };

        static string[] strTemplateStorageName = new string[FIXEDDATACOUNT] {
            "AdminConfig.xml",
            "ControlConfig.xml",
            "LensGeneric.xml",
            "LaserGeneric.xml" ,
            "UserGeneric.xml",
            "NoCorrection.xml",
            "GlobalConfigGeneric.xml",
            "ServoParams.xml",
            "ScanPackConfigGeneric.xml",
            "PolygonConfigGeneric.xml",
            "MotionConfigGeneric.xml",
            "SyncMasterConfigGeneric.xml"
        };

        /// <summary>
        /// strNewFixedData is changed in place by WriteToXML. An empty old string leaves it
        /// unchanged, and attributes named rev, in any letter case, are never copied.
        /// </summary>
        public void MergeConfigFile(ref string strNewFixedData, string strOldFixedData)
        {
            string strParentName = "";

            // if the old file is not available => no Merge.
            if (strOldFixedData.Length == 0)
            {
                return;
            }

            StringReader srOldStrings = new StringReader(strOldFixedData);
            XmlTextReader xrOldXml = new XmlTextReader(srOldStrings);
            // With the resolver cleared, the reader resolves no external resources while reading
            // the old file.
            xrOldXml.XmlResolver = null;

            // Keys have the form "parent-child" and use element names, not instances. The value is
            // the zero-based index of the latest such element: in <Root><A/><A/></Root>, the key
            // "Root-A" takes 0 and then 1. Two separate parents with the same name share one
            // counter.
            Hashtable hashChildCount = new Hashtable();
            Stack<string> stackParentNode = new Stack<string>();

            // The reader starts positioned before any node, so the first pass matches no case;
            // reading happens at the loop's end.
            do
            {
                switch (xrOldXml.NodeType)
                {
                    case XmlNodeType.Element:
                        // The root element has no parent, so its key starts with "-", e.g.
                        // "-Root".
                        strParentName = ((stackParentNode.Count == 0) ?
                            ("") :
                            stackParentNode.Peek());
                        string strChildKey = string.Format("{0}-{1}", strParentName, xrOldXml.Name);
                        if (hashChildCount.ContainsKey(strChildKey))
                        {
                            hashChildCount[strChildKey] = (int)hashChildCount[strChildKey] + 1;
                        }
                        else
                        {
                            hashChildCount.Add(strChildKey, 0);
                        }
                        stackParentNode.Push(xrOldXml.Name);
                        int iChildIndex = (((hashChildCount.Count == 0) ?
                            (0) :
                            ((int)hashChildCount[strChildKey])));
                        string strElementName;
                        string strTextElement;
                        strElementName = ((stackParentNode.Count == 0) ?
                            ("") :
                            stackParentNode.Peek());
                        // An empty element produces no EndElement node, so it is popped here to
                        // keep the stack matched to the nesting.
                        if (xrOldXml.IsEmptyElement)
                        {
                            stackParentNode.Pop();
                        }
                        if (xrOldXml.HasAttributes)
                        {
                            for (int i = 0; i < xrOldXml.AttributeCount; i++)
                            {
                                // Moving to an attribute does not break the walk: the next Read
                                // continues after the element.
                                xrOldXml.MoveToAttribute(i);
                                if (xrOldXml.Name.ToLower() != "rev")
                                {
                                    oECUtils.WriteToXML(ref strNewFixedData, iChildIndex,
                                              strParentName, strElementName,
                                              xrOldXml.Name, xrOldXml.Value);
                                }
                            }
                        }
                        break;

                    case XmlNodeType.EndElement:
                        stackParentNode.Pop();
                        break;

                    case XmlNodeType.Text:
                        // strParentName still holds the parent of the most recent element, so the
                        // key built here matches the one counted for that element.
                        strTextElement = stackParentNode.Peek();
                        string strTextKey = string.Format("{0}-{1}", strParentName, strTextElement);
                        int iTextIndex = (((hashChildCount.Count == 0) ?
                            (0) :
                            ((int)hashChildCount[strTextKey])));
                        // A null attribute name makes WriteToXML set the element's text instead of
                        // an attribute.
                        oECUtils.WriteToXML(ref strNewFixedData, iTextIndex,
                                          strParentName, strTextElement,
                                          null, xrOldXml.Value);

                        break;

                    case XmlNodeType.EndEntity:
                        break;
                    case XmlNodeType.XmlDeclaration:
                        break;
                }
            } while (xrOldXml.Read());

            xrOldXml.Close();
            srOldStrings.Close();

        }

        /// <summary>
        /// Returns false if any backup file could not be read or merged, and strStatus then holds
        /// the last message plus a summary warning. The two GetFiles calls sit outside any try, so
        /// a missing Config directory throws to the caller.
        /// </summary>
        public bool MergeConfigFiles(string localDirectory, string strLocalBackupDir, ref string strStatus)
        {
            bool bAllMerged = true;  // No difference.
            // Get array of all file names from the local ...Backup...\SMC\Config\ directory in backup folder.
            String[] strLocalBackupFiles = System.IO.Directory.GetFiles(strLocalBackupDir + "\\SMC\\Config\\");

            // Get array of all file names in local directory
            String[] strLocalFiles = System.IO.Directory.GetFiles(localDirectory + "\\SMC\\Config\\");

            // Create directory for merged Config files, if does not exist
            try
            {
                System.IO.Directory.CreateDirectory(strLocalBackupDir + "\\SMC\\ConfigMerge\\");
            }
            catch (Exception e)
            {
                strStatus = "ERROR: Creating config files Dir \\Backup...\\SMC\\ConfigMerge \n" + e.Message;
                oECUtils.LogWrite(0, strStatus);
                return (false);
            }

            // Copy current config-files to ..Backup\SMC\ConfigMerge\ directory
            for (int j = 0; j < strLocalFiles.Length; j++)
            {
                // Copies with overwrite, so ConfigMerge starts as the full current set and any
                // file that is not merged stays as this copy.
                File.Copy(strLocalFiles[j], strLocalBackupDir + "\\SMC\\ConfigMerge\\" + Path.GetFileName(strLocalFiles[j]), true);
            }

            // Copy Servo... file
            if (File.Exists(strLocalBackupDir + "\\SMC\\Config\\" + "ServoParams.xml"))
            {
                // The backup's ServoParams.xml replaces the local copy. Servo data is never
                // merged, because the ServoConfigData type is excluded from matching below.
                File.Copy(strLocalBackupDir + "\\SMC\\Config\\" + "ServoParams.xml", strLocalBackupDir + "\\SMC\\ConfigMerge\\" + "ServoParams.xml", true);
            }

            // Config-Files-Merge into Dir \Backup...\SMC\ConfigMerge\
            for (int i = 0; i < strLocalBackupFiles.Length; i++)
            {
                bool bFoundMatch = false;
                string strBackup = "";
                string strLocalFixedData = "";
                string strLocalType = "";
                string strLocalBackupType = "";

                // Only .xml backup files are merged; every other extension is skipped.
                if (Path.GetExtension(strLocalBackupFiles[i]).ToLower() != ".xml")
                {
                    continue;
                }
                string strBackupFile = strLocalBackupFiles[i];
                StreamWriter sw;

                // Get the current backup file to have all data inside merged file.
                try
                {
                    StreamReader sr = new StreamReader(strBackupFile);
                    strBackup = sr.ReadToEnd();
                    sr.Close();
                    // The Data element's type attribute names the kind of data; a match needs both
                    // the same base name and the same type.
                    oECUtils.ReadFromXML(strBackup, 0, "Data", "type", out strLocalBackupType);
                }
                catch (Exception e)
                {
                    strStatus = "ERROR: Reading config file: " + Path.GetFileName(strLocalBackupFiles[i]) + "\n" + e.Message;
                    oECUtils.LogWrite(0, strStatus);
                    bAllMerged = false;
                    continue;
                }

                // Find the corresponding file in the local directory
                for (int j = 0; j < strLocalFiles.Length; j++)
                {
                    string strLocalFile = strLocalFiles[j];

                    // The base names are compared case-sensitively, with the extension ignored.
                    if (Path.GetFileNameWithoutExtension(strBackupFile) == Path.GetFileNameWithoutExtension(strLocalFiles[j]))
                    {
                        // Get the current file to have the latest flags and firing speeds
                        try
                        {
                            StreamReader srLocalFixedData = new StreamReader(strLocalFile);
                            strLocalFixedData = srLocalFixedData.ReadToEnd();
                            srLocalFixedData.Close();
                            oECUtils.ReadFromXML(strLocalFixedData, 0, "Data", "type", out strLocalType);

                            if (strLocalType != "ServoConfigData")
                            {
                                // Found the file with the same type -> OK to use it.
                                if (strLocalType == strLocalBackupType)
                                { 
                                    bFoundMatch = true;
                                    break;
                                }
                                // not same type, continue in search
                            }
                        }
                        catch (Exception e)
                        {
                            // Read errors on paths containing .cor are passed over without logging
                            // or a failed result.
                            if (strLocalFiles[j].Contains(".cor"))
                            {
                                continue;
                            }
                            strStatus = "ERROR: Reading config file: " + Path.GetFileName(strLocalFiles[j]) + "\n" + e.Message;
                            oECUtils.LogWrite(0, strStatus);
                            strLocalFixedData = "";
                            bAllMerged = false;
                        }
                    }
                }

                // Did not found the file with same name and same TYPE -> use the template.
                if (!bFoundMatch)
                {
                    // Templates are read from the local Config directory, and the search stops at
                    // the first one of the same type. If none matches, bFoundMatch stays false and
                    // nothing is written, so the plain copy remains.
                    for (int j = 0; j < FIXEDDATACOUNT; j++)
                    {
                        string strTemplateName = TemplateStorageName(j);
                        // Get the current file to have the latest flags and firing speeds
                        try
                        {
                            StreamReader srLocalFixedData = new StreamReader(localDirectory + "\\SMC\\Config\\" + strTemplateName);
                            strLocalFixedData = srLocalFixedData.ReadToEnd();
                            srLocalFixedData.Close();
                            oECUtils.ReadFromXML(strLocalFixedData, 0, "Data", "type", out strLocalType);

                            if (strLocalType != "ServoConfigData")
                            {
                                // Found the file with the same type -> OK to use it.
                                if (strLocalType == strLocalBackupType)
                                {
                                    bFoundMatch = true;
                                    break;
                                }
                                // not same type, continue in search
                            }
                        }
                        catch (Exception e)
                        {
                            strStatus = "WARNING: Error reading template config file: " + strTemplateName + "  Continuing...\n" + e.Message;
                            oECUtils.LogWrite(0, strStatus);
                            strLocalFixedData = "";
                        }
                    }
                }

                // otherwise just use the last file in the local folder (or template).
                if ((strLocalFixedData.Length != 0) || (strBackup.Length != 0))  // if one of them has some data
                {
                    // Merge the backup file into the active file.
                    if (bFoundMatch)  // only if the types are the same.
                    {
                        if (strLocalFixedData.Length == 0)
                        {
                            // If the matched local content is empty, the backup becomes the base,
                            // and the merge then writes its own values back into it.
                            strLocalFixedData = strBackup;  // if no local, replace the local with backup
                        }
                        if (strBackup.Length == 0)
                        {
                            strBackup = strLocalFixedData;  // if backup is missing, replace the backup with local (just to keep it same file - should never happen!)
                        }
                        try
                        {
                            // The local or template text is the base, and the backup's values are
                            // written into it.
                            MergeConfigFile(ref strLocalFixedData, strBackup);
                        }
                        catch (Exception e)
                        {
                            strStatus = "ERROR: Merging config file: " + Path.GetFileName(strLocalBackupFiles[i]) + "\n" + e.Message;
                            oECUtils.LogWrite(0, strStatus);
                            strLocalFixedData = "";
                            bAllMerged = false;
                            // A merge failure skips only this backup file; the rest are still merged.
                            continue;
                        }
                        // save the latest file in \Backup...\SMC\ConfigMerge
                        sw = new StreamWriter(strLocalBackupDir + "\\SMC\\ConfigMerge\\" + Path.GetFileName(strLocalBackupFiles[i]), false, Encoding.UTF8);
                        if (sw != null)
                        {
                            sw.AutoFlush = true;
                            sw.WriteLine(strLocalFixedData);
                            sw.Flush();
                            sw.Close();
                        }
                    }
                }
            }
            if (!bAllMerged)
            {
                // The summary is appended, so the last specific error message stays in front of
                // it.
                strStatus = strStatus + "\nWARNING: Some of the Config files are missing and could not be Merged. \nSee Loader.log for more details.";
            }
            return (bAllMerged);
        }
    }
}
