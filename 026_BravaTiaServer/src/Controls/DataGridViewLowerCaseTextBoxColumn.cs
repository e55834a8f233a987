/*
 * Provides a grid text column whose cells are edited through a text box that turns typed letters
 * into lower case: the column sets the custom cell as its template, and the cell's EditType names
 * the editing control that the grid creates.
 */
using System;
using System.Windows.Forms;

namespace BravaTia.Server.Controls
{
    public class DataGridViewLowerCaseTextBoxColumn : DataGridViewTextBoxColumn
    {
        public DataGridViewLowerCaseTextBoxColumn()
            : base()
        {
            this.CellTemplate = new DataGridViewLowerCaseTextBoxCell();
        }
    }

    public class DataGridViewLowerCaseTextBoxCell : DataGridViewTextBoxCell
    {
        public DataGridViewLowerCaseTextBoxCell()
            : base()
        {

        }

        public override Type EditType
        {
          get
          {
            return typeof(DataGridViewLowerCaseTextBoxEditingControl);
          }
        }
    }

    public class DataGridViewLowerCaseTextBoxEditingControl : DataGridViewTextBoxEditingControl
    {
        public DataGridViewLowerCaseTextBoxEditingControl () 
          : base () 
        {
          this.CharacterCasing = CharacterCasing.Lower;
        }
    }
}
