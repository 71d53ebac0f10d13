using System;

namespace PhidgetLauncher
{
	/// <summary>
	/// One tag's settings; the option arrays are kept split on DELIMITER and rejoined for display
	/// and for items.txt.
	/// </summary>
	public class Item
	{
		public const string DELIMITER = "&";

		public string id;
		public string name;
		public string programStart;
		public string[] optionsStart;
		public string programEnd;
		public string[] optionsEnd;

		public Item(string id,string name, string programStart, string optionStart ,string programEnd, string optionEnd)
		{
			this.id = id;
			this.name = name;
			this.programStart = programStart;
			this.programEnd = programEnd;

			//該当するオプションを '&' を区切り文字にして分割して配列に格納
			this.optionsStart = optionStart.Split(DELIMITER.ToCharArray());
			// Split never returns null; an empty string yields one empty element.
			this.optionsEnd = optionEnd.Split(DELIMITER.ToCharArray());
		}
	}
}
