using System.Data;
using System.Runtime.CompilerServices;

namespace Ec2ConfigLibrary.Utils
{
    /// <summary>
    /// Test methods to validate and verify general running logic and operating of methods in
    /// DataSetXmlFile class.
    /// </summary>
    public static class DataSetXmlFileTests
    {
        private static DataSet createSampleDataSet1()
        {
            DataTable table1 = new DataTable("table");
            table1.Columns.Add("id");
            table1.Columns.Add("name");
            // Non-ASCII text and an empty string exercise the UTF-8 round trip.
            table1.Rows.Add(new object[] { "Привет!", 1});
            table1.Rows.Add(new object[] { "", 2 });
            DataTable table2 = new DataTable("table2");
            table2.Columns.Add("id");
            table2.Columns.Add("label");
            table2.Rows.Add(new object[] { 1, "label1" });
            table2.Rows.Add(new object[] { 2, "label2" });
            return new DataSet("set") {Tables = {table1, table2}};
        }

        public static void Test_ReadWriteXml()
        {
            // verify default/current action still works.
            DataSet dataSet = createSampleDataSet1();
            dataSet.WriteXml("temp1.xml");
            DataSet dataSet3 = new DataSet("set");
            dataSet3.ReadXml("temp1.xml");

            // now write with file-based new methods.
            DataSetXmlFile.WriteToFileSafely(dataSet, "temp2.xml");
            DataSet dataSet2 = new DataSet("set");

            // On the first run temp2.xml does not exist, so the copy fallback is used; later runs
            // go through File.Replace. Files are written to the working directory.
            dataSet2.ReadXml("temp2.xml");
        }
    }
}
