/*
 * Program entry: enables visual styles and runs IsoPatchMaker as the only window on an STA thread.
 */
using System;
using System.Windows.Forms;

namespace ISOGEN {
	static class Program {
		[STAThread]
		static void Main() {
			Application.EnableVisualStyles();
			Application.SetCompatibleTextRenderingDefault(false);
			Application.Run(new IsoPatchMaker());
		}
	}
}
