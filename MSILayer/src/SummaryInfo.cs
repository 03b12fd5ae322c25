using System;
using System.Collections.Generic;
using System.Xml.Serialization;

using VALVINEX.Common.MsiDllWrapper;

namespace MSILayer
{
	/// <summary>
	/// The summary information stream of a package, as <see cref="Facade"/> reads and writes it.
	/// Setting a property to a new value marks it changed.
	/// </summary>
	public class SummaryInfo
	{
		private short codepage;
		private string title;
		private string subject;
		private string author;
		private string keywords;
		private string comments;
		private string lastSavedBy;
		private string packageCode;
		private DateTime lastPrinted;
		private DateTime createTime;
		private DateTime lastSaved;
		private int schema;
		private string creatingApplication;
		private SummuryInfoSecurity security;
		private bool compressed;
		private bool adminImage;
		private bool shortFilenames;
		private string platform;
		private int[] languages;

		public short Codepage { get { return codepage; } set { Set(ref codepage, value); } }
		public string Title { get { return title; } set { Set(ref title, value); } }
		public string Subject { get { return subject; } set { Set(ref subject, value); } }
		public string Author { get { return author; } set { Set(ref author, value); } }
		public string Keywords { get { return keywords; } set { Set(ref keywords, value); } }
		public string Comments { get { return comments; } set { Set(ref comments, value); } }
		public string LastSavedBy { get { return lastSavedBy; } set { Set(ref lastSavedBy, value); } }
		/// <summary>
		/// The revision number slot, which holds the package code in an installer package.
		/// </summary>
		public string PackageCode { get { return packageCode; } set { Set(ref packageCode, value); } }
		public DateTime LastPrinted { get { return lastPrinted; } set { Set(ref lastPrinted, value); } }
		public DateTime CreateTime { get { return createTime; } set { Set(ref createTime, value); } }
		public DateTime LastSaved { get { return lastSaved; } set { Set(ref lastSaved, value); } }
		public int Schema { get { return schema; } set { Set(ref schema, value); } }
		public string CreatingApplication { get { return creatingApplication; } set { Set(ref creatingApplication, value); } }
		public SummuryInfoSecurity Security { get { return security; } set { Set(ref security, value); } }
		public bool Compressed { get { return compressed; } set { Set(ref compressed, value); } }
		public bool AdminImage { get { return adminImage; } set { Set(ref adminImage, value); } }
		public bool ShortFilenames { get { return shortFilenames; } set { Set(ref shortFilenames, value); } }
		/// <summary>
		/// The platform part of the Template property, e.g. "Intel" or "x64".
		/// </summary>
		public string Platform { get { return platform; } set { Set(ref platform, value); } }
		public int[] Languages { get { return languages; } set { Set(ref languages, value); } }

		/// <summary>
		/// The languages part of the Template property: the ids joined by ',', e.g. "1033,1031".
		/// </summary>
		public string LanguagesString
		{
			get { return languages == null ? string.Empty : string.Join(",", languages); }
		}

		[XmlIgnore]
		public bool IsChanged { get; set; }

		private void Set<T>(ref T field, T value)
		{
			if (!EqualityComparer<T>.Default.Equals(field, value))
			{
				field = value;
				IsChanged = true;
			}
		}
	}
}
