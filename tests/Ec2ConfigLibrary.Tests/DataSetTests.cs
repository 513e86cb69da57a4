/*
 * DataSetXmlFile is checked for writing a DataSet as UTF-8 XML with no byte-order mark, for
 * replacing an existing file, and for leaving no .tmp file beside it. GlobalConfigProxyClass is
 * checked for reading three flags from a GlobalSettings row and for falling back to true for all
 * three when given null. The first test writes into a TempInstall folder that is deleted when the
 * test ends.
 */
using System.Data;
using System.IO;
using System.Text;
using Ec2ConfigLibrary.DataSets;
using Ec2ConfigLibrary.Model;
using Ec2ConfigLibrary.Utils;
using Xunit;

namespace Ec2ConfigLibrary.Tests
{
    public class DataSetTests
    {
        [Fact]
        public void WriteToFileSafelyWritesUtf8WithoutBom()
        {
            using (var install = new TempInstall())
            {
                var table = new DataTable("table");
                table.Columns.Add("name");
                // Cyrillic text exercises the UTF-8 encoding, and it must come back unchanged when
                // read below.
                table.Rows.Add("Привет!");
                var dataSet = new DataSet("set");
                dataSet.Tables.Add(table);
                string file = Path.Combine(install.Root, "set.xml");

                DataSetXmlFile.WriteToFileSafely(dataSet, file);
                // A second write to the same path checks that the existing file is replaced by the
                // new content.
                table.Rows.Add("второй");
                DataSetXmlFile.WriteToFileSafely(dataSet, file);

                byte[] bytes = File.ReadAllBytes(file);
                // A first byte of '<' proves that no byte-order mark (EF BB BF) comes before the
                // XML declaration.
                Assert.Equal((byte)'<', bytes[0]);
                Assert.Contains("второй", Encoding.UTF8.GetString(bytes));
                // The method must not leave a file with the .tmp suffix next to the target.
                Assert.False(File.Exists(file + ".tmp"));
                var read = new DataSet();
                read.ReadXml(file);
                Assert.Equal("Привет!", read.Tables["table"].Rows[0]["name"]);
                Assert.Equal(2, read.Tables["table"].Rows.Count);
                Assert.StartsWith("<?xml version=\"1.0\" encoding=\"utf-8\"?>", DataSetXmlFile.GetDataSetXmlStringUTF8(dataSet));
            }
        }

        [Fact]
        public void GlobalConfigProxyCopiesSettingsRow()
        {
            var settings = new Ec2ConfigurationSettings();
            settings.ReadXml(new StringReader("<Ec2ConfigurationSettings><GlobalSettings><ManageShutdown>false</ManageShutdown>"
                + "<SetDnsSuffixList>true</SetDnsSuffixList><WaitForMetaDataAvailable>false</WaitForMetaDataAvailable></GlobalSettings></Ec2ConfigurationSettings>"));

            var proxy = new GlobalConfigProxyClass(settings.GlobalSettings[0]);
            Assert.False(proxy.ManageAutoShutdown);
            Assert.True(proxy.SetDnsSuffixList);
            Assert.False(proxy.WaitForMetaDataAvailable);

            // With a null row, every flag takes its default, and that default is true for all
            // three.
            var defaults = new GlobalConfigProxyClass(null);
            Assert.True(defaults.ManageAutoShutdown && defaults.SetDnsSuffixList && defaults.WaitForMetaDataAvailable);
        }
    }
}
