namespace QuadeVex.BravaTia.Client {
    partial class Main {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;
        
        private System.Windows.Forms.ListView listViewEvents;
        private System.Windows.Forms.ColumnHeader columnProcess;
        private System.Windows.Forms.ColumnHeader columnDocument;
        private System.Windows.Forms.ColumnHeader columnCloseTime;
        private System.Windows.Forms.Button btnInvoke;
        private System.Windows.Forms.Button btnClear;
        private System.Windows.Forms.ColumnHeader columnID;
        
        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing) {
            if (disposing && (components != null)) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
        
        #region Windows Form Designer generated code
        
        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent() {
			this.listViewEvents = new System.Windows.Forms.ListView();
			this.columnProcess = new System.Windows.Forms.ColumnHeader();
			this.columnDocument = new System.Windows.Forms.ColumnHeader();
			this.columnCloseTime = new System.Windows.Forms.ColumnHeader();
			this.columnID = new System.Windows.Forms.ColumnHeader();
			this.btnInvoke = new System.Windows.Forms.Button();
			this.btnClear = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// listViewEvents
			// 
			this.listViewEvents.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.columnProcess,
            this.columnDocument,
            this.columnCloseTime,
            this.columnID});
			this.listViewEvents.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(177)));
			this.listViewEvents.FullRowSelect = true;
			this.listViewEvents.Location = new System.Drawing.Point(5, 10);
			this.listViewEvents.Name = "listViewEvents";
			this.listViewEvents.Size = new System.Drawing.Size(480, 170);
			this.listViewEvents.TabIndex = 1;
			this.listViewEvents.UseCompatibleStateImageBehavior = false;
			this.listViewEvents.View = System.Windows.Forms.View.Details;
			// 
			// columnProcess
			// 
			this.columnProcess.Text = "Process";
			this.columnProcess.Width = 100;
			// 
			// columnDocument
			// 
			this.columnDocument.Text = "Document";
			this.columnDocument.Width = 250;
			// 
			// columnCloseTime
			// 
			this.columnCloseTime.Text = "Close Time";
			this.columnCloseTime.Width = 120;
			// 
			// columnID
			// 
			this.columnID.Width = 0;
			// 
			// btnInvoke
			// 
			this.btnInvoke.Location = new System.Drawing.Point(5, 186);
			this.btnInvoke.Name = "btnInvoke";
			this.btnInvoke.Size = new System.Drawing.Size(68, 28);
			this.btnInvoke.TabIndex = 2;
			this.btnInvoke.Text = "Invoke";
			this.btnInvoke.UseVisualStyleBackColor = true;
			this.btnInvoke.Click += new System.EventHandler(this.btnInvoke_Click);
			// 
			// btnClear
			// 
			this.btnClear.Location = new System.Drawing.Point(89, 186);
			this.btnClear.Name = "btnClear";
			this.btnClear.Size = new System.Drawing.Size(68, 28);
			this.btnClear.TabIndex = 3;
			this.btnClear.Text = "Clear";
			this.btnClear.UseVisualStyleBackColor = true;
			this.btnClear.Click += new System.EventHandler(this.btnClear_Click);
			// 
			// Main
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(492, 221);
			this.Controls.Add(this.btnClear);
			this.Controls.Add(this.btnInvoke);
			this.Controls.Add(this.listViewEvents);
			this.Name = "Main";
			this.Text = "BravaTia - Recently Closed Documents";
			this.ResumeLayout(false);

		}
        #endregion
    }
}
