/*
 * Loads the printer-name-to-firmware-file table from TConfig.txt and starts the firmware update
 * form.
 */
using System;
using System.Collections;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace LFPUpdate
{
	internal class Table //Test File Table
	{
		private IDictionary m_TestTable = new Hashtable();

		public IDictionary TTABLE{
		get{return m_TestTable;} 
		set{m_TestTable = value;}
		}


		public Table()
		{

		}

		public bool InitTable()
		{
			StreamReader sr = null;
			try
			{
				string section = "";
				
				sr = new StreamReader("TConfig.txt", Encoding.GetEncoding("ISO-8859-1")); 

				string lineText;
				while ((lineText = sr.ReadLine()) != null)    
				{
					if (lineText.IndexOf('[') >= 0 )
					{	
						// A line with '[' starts a section, so "[a.bin]" gives a.bin and each
						// following non-empty line "P1" becomes key P1 with value a.bin; lines
						// before the first section are skipped.
						section = lineText.Trim(new char[]{'[', ' ', ']'});
					}
					else if ((lineText.Length != 0) && (section != ""))
					{
						m_TestTable.Add(lineText, section);
					}
				}
				sr.Close(); 
			}
			catch
			{
				if (sr != null)
					sr.Close();
				// Hashtable.Add throws on a repeated name, so a duplicate ends loading here with
				// only the earlier entries kept.
				return false;
			}

			return true;
		
		}

	}

	internal static class Program
	{
		[STAThread]
		static void Main()
		{
			Application.Run(new LFPUpgForm());
		}
	}
}
