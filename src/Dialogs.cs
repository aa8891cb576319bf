/*
 * Builds the app's modal popups on one shared base that fixes the window style, centring, colours
 * and font. Subclasses create the base with a height of 0, stack their notes top-down by chaining
 * each control's Bottom into the next Y, and then set the final client height from the last
 * button. ConflictDialog asks how to handle an existing output file and reports Choice and
 * ApplyToAll. InfoDialog shows a heading, a body and one or two buttons, and its static Show
 * returns true only for OK.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace QuaraLor {

	/// <summary>
	/// KeyPreview lets the form's OnKeyDown see Escape and Return before the focused child control
	/// does, which the subclasses' key handling relies on.
	/// </summary>
	class ThemedDialog : Form {
		protected ThemedDialog(string title, int w, int h) {
			Text = title; FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = MinimizeBox = false;
			ShowInTaskbar = false; StartPosition = FormStartPosition.CenterParent;
			AutoScaleMode = AutoScaleMode.None;
			ClientSize = new Size(Ui.S(w), Ui.S(h));
			BackColor = Theme.Panel; Font = Ui.Body; KeyPreview = true;
		}
		/// <summary>
		/// The title bar is themed here because it needs the window handle, which exists only after
		/// base.OnHandleCreated.
		/// </summary>
		protected override void OnHandleCreated(EventArgs e) { base.OnHandleCreated(e); Theme.ApplyTitleBar(this); }
		protected Note AddNote(string text, Font font, bool muted, int x, int y, int w) {
			var n = new Note(font, muted) { Location = new Point(x, y) };
			n.SetText(text);
			// The text is set before Measure so that the height fits the wrapped text at width w.
			n.Size = new Size(w, n.Measure(w));
			Controls.Add(n);
			return n;
		}
	}

	/// <summary>What to do when the output file already exists.</summary>
	sealed class ConflictDialog : ThemedDialog {
		/// <summary>
		/// Closing through the title bar never calls Done, so the choice stays Cancel.
		/// </summary>
		public ConflictChoice Choice { get; private set; } = ConflictChoice.Cancel;
		readonly CheckRow _all;
		/// <summary>
		/// This is false when no check row was built, which happens when remaining is 0.
		/// </summary>
		public bool ApplyToAll { get { return _all != null && _all.Checked; } }

		public ConflictDialog(string path, int remaining) : base("Archivo existente", 520, 0) {
			int m = Ui.S(24), cw = ClientSize.Width - m * 2;
			Note h = AddNote("Ya existe un archivo con este nombre", Ui.Title, false, m, Ui.S(20), cw);
			Note nm = AddNote(Path.GetFileName(path), Ui.BodyBold, false, m, h.Bottom + Ui.S(10), cw); nm.ColorOverride = Theme.Accent;
			Note d = AddNote("en " + ShortDir(Path.GetDirectoryName(path)), Ui.Small, true, m, nm.Bottom + Ui.S(2), cw);
			int y = AddNote("¿Qué quieres hacer?", Ui.Body, false, m, d.Bottom + Ui.S(14), cw).Bottom + Ui.S(10);
			if (remaining > 0) {
				_all = new CheckRow($"Hacer lo mismo con los demás ({remaining} más)", null) { Location = new Point(m, y), Width = cw };
				Controls.Add(_all); y = _all.Bottom + Ui.S(8);
			}

			var overwrite = new TextButton("Sobrescribir", false);
			var rename = new TextButton("Guardar con otro nombre", true);
			var skip = new TextButton("Omitir", false);
			// All three buttons take the primary button's height so that they line up on one row.
			overwrite.Height = skip.Height = rename.Height;
			int btnY = y + Ui.S(8);
			skip.Location = new Point(ClientSize.Width - m - skip.Width, btnY);
			overwrite.Location = new Point(skip.Left - Ui.S(10) - overwrite.Width, btnY);
			rename.Location = new Point(m, btnY);
			rename.Click += (s, e) => Done(ConflictChoice.Rename);
			overwrite.Click += (s, e) => Done(ConflictChoice.Overwrite);
			skip.Click += (s, e) => Done(ConflictChoice.Skip);
			Controls.AddRange(new Control[] { overwrite, rename, skip });
			ClientSize = new Size(ClientSize.Width, rename.Bottom + Ui.S(20));
		}

		/// <summary>
		/// Keeps the first segment and as many trailing segments as fit in 52 characters, and
		/// always keeps at least the last one. For example, "C:\" + A(30) + "\" + B(30) + "\" +
		/// C(10) keeps C, then B\C (41), and stops at A\B\C (72), giving "C:\…\B\C".
		/// </summary>
		static string ShortDir(string dir) {
			if (dir == null || dir.Length <= 60) return dir;
			var parts = dir.Split('\\');
			string keep = "";
			for (int i = parts.Length - 1; i > 0; i--) {
				string next = parts[i] + (keep.Length > 0 ? "\\" + keep : "");
				if (next.Length > 52 && keep.Length > 0) break;
				keep = next;
			}
			return parts[0] + "\\…\\" + keep;
		}

		/// <summary>
		/// Only Cancel maps to DialogResult.Cancel, so Rename, Overwrite and Skip all return OK.
		/// </summary>
		void Done(ConflictChoice c) { Choice = c; DialogResult = c == ConflictChoice.Cancel ? DialogResult.Cancel : DialogResult.OK; Close(); }

		protected override void OnKeyDown(KeyEventArgs e) {
			if (e.KeyCode == Keys.Escape) Done(ConflictChoice.Cancel);
			base.OnKeyDown(e);
		}
	}

	/// <summary>Small informational / confirmation popup with notes and one or two actions.</summary>
	sealed class InfoDialog : ThemedDialog {
		public InfoDialog(string title, string heading, string body, string okText = "Aceptar", string cancelText = null) : base(title, 480, 0) {
			int m = Ui.S(24), cw = ClientSize.Width - m * 2;
			Note h = AddNote(heading, Ui.Title, false, m, Ui.S(20), cw);
			Note b = AddNote(body, Ui.Body, true, m, h.Bottom + Ui.S(10), cw);
			var ok = new TextButton(okText, true);
			int btnY = b.Bottom + Ui.S(22);
			ok.Location = new Point(ClientSize.Width - m - ok.Width, btnY);
			ok.Click += (s, e) => { DialogResult = DialogResult.OK; Close(); };
			Controls.Add(ok);
			if (cancelText != null) {
				var cancel = new TextButton(cancelText, false) { Height = ok.Height };
				cancel.Location = new Point(ok.Left - Ui.S(10) - cancel.Width, btnY);
				cancel.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };
				Controls.Add(cancel);
			}
			ClientSize = new Size(ClientSize.Width, ok.Bottom + Ui.S(20));
		}

		/// <summary>
		/// Return accepts and Escape cancels whatever control has focus. Escape still cancels when
		/// there is no cancel button.
		/// </summary>
		protected override void OnKeyDown(KeyEventArgs e) {
			if (e.KeyCode == Keys.Escape) { DialogResult = DialogResult.Cancel; Close(); }
			if (e.KeyCode == Keys.Return) { DialogResult = DialogResult.OK; Close(); }
			base.OnKeyDown(e);
		}

		public static bool Show(IWin32Window owner, string heading, string body, string ok = "Aceptar", string cancel = null) {
			// The using block disposes the dialog once ShowDialog returns.
			using (var d = new InfoDialog("QuaraLor", heading, body, ok, cancel)) return d.ShowDialog(owner) == DialogResult.OK;
		}
	}
}
