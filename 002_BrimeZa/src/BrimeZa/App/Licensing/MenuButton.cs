namespace App.Licensing {
    /// <summary>
    /// A button that opens its drop-down menu below itself when clicked.
    /// </summary>
    class MenuButton : System.Windows.Forms.Button {
        public System.Windows.Forms.ContextMenuStrip DropDownMenu { get; set; }

        protected override void OnClick(System.EventArgs e) {
            base.OnClick(e);
            if (DropDownMenu != null) {
                DropDownMenu.Show(this, new System.Drawing.Point(0, this.Height));
            }
        }
    }
}
