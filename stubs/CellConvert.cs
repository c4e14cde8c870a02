// Stand-in for the spreadsheet-template converter (Allabex.CellConvert), which cannot be had here.
// Its template file is a DataSet written as XML (DataSet.WriteXml); see SampleTemplate.xml.
using System;
using System.Data;

namespace Allabex.CellConvert
{
    public class CellConvert
    {
        public int ErrorsCount { get; private set; }

        public string Errors { get; private set; } = "";

        /// <param name="flag">Not used by the stand-in.</param>
        public DataSet ConvertToDataSet(string file, bool flag)
        {
            try
            {
                DataSet dataSet = new DataSet();
                dataSet.ReadXml(file);
                return dataSet;
            }
            catch (Exception e)
            {
                ErrorsCount++;
                Errors += e.Message + Environment.NewLine;
                throw;
            }
        }
    }
}
