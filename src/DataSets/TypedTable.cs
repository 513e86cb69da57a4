using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;

namespace Ec2ConfigLibrary.DataSets
{
    /// <summary>
    /// A data table whose rows are of one typed row class: indexed, counted and enumerated as such.
    /// </summary>
    /// <typeparam name="TRow">The typed row class</typeparam>
    public class TypedTable<TRow> : DataTable, IEnumerable<TRow> where TRow : DataRow
    {
        private readonly Func<DataRowBuilder, TRow> newRow;

        internal TypedTable(string tableName, Func<DataRowBuilder, TRow> newRow)
            : base(tableName)
        {
            this.newRow = newRow;
        }

        /// <summary>
        /// The row at the given index.
        /// </summary>
        public TRow this[int index]
        {
            get { return (TRow)this.Rows[index]; }
        }

        /// <summary>
        /// The number of rows.
        /// </summary>
        public int Count
        {
            get { return this.Rows.Count; }
        }

        public IEnumerator<TRow> GetEnumerator()
        {
            foreach (TRow row in this.Rows)
            {
                yield return row;
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }

        /// <summary>
        /// Nests this table's rows inside the rows of the parent table, as their XML elements are
        /// nested, through a hidden key column in each table.
        /// </summary>
        internal DataRelation NestIn(DataTable parent)
        {
            string keyName = parent.TableName + "_Id";
            DataColumn parentKey = parent.Columns.Add(keyName, typeof(int));
            parentKey.AutoIncrement = true;
            parentKey.ColumnMapping = MappingType.Hidden;
            parent.Constraints.Add(new UniqueConstraint(parentKey));

            DataColumn childKey = this.Columns.Add(keyName, typeof(int));
            childKey.ColumnMapping = MappingType.Hidden;
            DataRelation relation = new DataRelation(parent.TableName + "_" + this.TableName, parentKey, childKey);
            relation.Nested = true;
            parent.DataSet.Relations.Add(relation);
            return relation;
        }

        protected override Type GetRowType()
        {
            return typeof(TRow);
        }

        protected override DataRow NewRowFromBuilder(DataRowBuilder builder)
        {
            return this.newRow(builder);
        }
    }
}
