using System;
using System.Data;
using System.Data.OleDb;
using System.IO;
using System.Text;
using System.Xml;

namespace Ec2ConfigLibrary.Utils
{
    /// <summary>
    /// This class can be used to write out a DataSet instance into a file using UTF8 encoding and
    /// other XML settings.
    /// </summary>
    public static class DataSetXmlFile
    {
        /// <summary>
        /// Writing a dataset to a string will use UTF16. This method can be used to convert that to
        /// UTF8. The method loses some additional formatting (such as indentation of output) that
        /// WriteToFile provides.
        /// </summary>
        /// <param name="dataSet">Instance of data set object to write out as encoded XML.</param>
        public static string GetDataSetXmlStringUTF8(DataSet dataSet)
        {
            // UTF-8 normally writes a prefix (byte order mark) at the start of the serialized stream.
            // The parameter indicates whether to include the prefix. By default, the prefix is not
            // included.
            UTF8Encoding encoding = new UTF8Encoding(false);
            using (MemoryStream memoryStream = new MemoryStream())
            {
                XmlWriterSettings settings = new XmlWriterSettings();
                settings.Indent = true;
                // The declaration names the encoding, so readers decode the bytes as UTF-8.
                settings.OmitXmlDeclaration = false;
                settings.Encoding = encoding;

                using (XmlWriter writer = XmlWriter.Create(memoryStream, settings))
                {
                    // Write xml.
                    dataSet.WriteXml(writer);
                    // Flush before reading the stream, or buffered XML would be missing from the
                    // result.
                    writer.Flush();
                    memoryStream.Position = 0;
                    // GetBuffer returns the whole internal array, which can be longer than the
                    // data. Length limits decoding to the bytes actually written.
                    return encoding.GetString(memoryStream.GetBuffer(), 0, (int)memoryStream.Length);
                }
            }
        }

        /// <summary>
        /// Write out a dataset instance to a text-based file as XML. Will overwrite existing files.
        /// </summary>
        /// <param name="dataSet">The data set to be written out.</param>
        /// <param name="fileName">File name to use. This can be a full file system path too.</param>
        public static void WriteToFile(DataSet dataSet, string fileName)
        {
            // UTF-8 normally writes a prefix (byte order mark) at the start of the serialized
            // stream. The parameter indicates whether to include the prefix. By default, the prefix
            // is not included.
            UTF8Encoding encoding = new UTF8Encoding(false);

            // FileMode.Create truncates an existing file, FileShare.None blocks other opens while
            // writing, and WriteThrough bypasses OS write caching.
            using (FileStream stream = new FileStream(fileName, FileMode.Create, FileAccess.Write, FileShare.None, 1024, FileOptions.WriteThrough))
            {
                XmlWriterSettings settings = new XmlWriterSettings();
                settings.Indent = true;
                settings.OmitXmlDeclaration = false;
                settings.Encoding = encoding;

                using (XmlWriter writer = XmlWriter.Create(stream, settings))
                {
                    // Write xml.
                    dataSet.WriteXml(writer);

                    writer.Flush();
                }
            }
        }

        /// <summary>
        /// This method attempts to do a file replace for a target file, so that the target file
        /// maintains some sense of atomicity.
        /// </summary>
        /// <param name="dataSet">Data set to write out as XML.</param>
        /// <param name="fileName">Target file name.</param>
        public static void WriteToFileSafely(DataSet dataSet, string fileName)
        {
            string backupFileName = fileName + ".bak";
            string tempFileName = fileName + ".tmp";

            // Write data set out to a temp file and then do a moderately atomic replace and update.
            WriteToFile(dataSet, tempFileName);

            // File.Replace requires fileName to exist, so the first write of a new file always
            // takes the catch path.
            try
            {
                // Atomically replace files.
                File.Replace(tempFileName, fileName, backupFileName);
            }
            catch (Exception)
            {
                // File replace is not supported on the underlying file system, so we lose a bit of
                // atomicity in this case.
                WriteToFile(dataSet, tempFileName);

                // This path leaves no .bak behind, unlike a successful Replace.
                File.Delete(backupFileName);

                // The copy method isn't atomic either, and we lose a bit more atomicity here.
                File.Copy(tempFileName, fileName, true);

                // Delete file after copy is done.
                File.Delete(tempFileName);
            }
        }
    }
}
