/*
 * Reads a line-oriented definition text from a StreamReader into three stores: raw data type
 * lines, named VarDataType entries and per-connection tag line lists. ReadDTDefine takes an
 * optional VDAT_DEFINE block of DATATYPE sections, then a DT_DEFINE block. ReadConn takes one
 * METHOD block whose header line the caller has already read, and sets the Have flags for the
 * method kinds it sees. GetTags then looks up the collected lines by connection string, falling
 * back to the ALWAYS key. The flags are never cleared by parsing, apart from m_bIgnoreCONN.
 */
using System;
using System.Collections;
using System.IO;

namespace CYTANOR
{
	public class Module
	{
		/// <summary>
		/// Key used when a METHOD line gives no connection string, and the fallback key in GetTags.
		/// </summary>
		private const string ALWAYS = "ALWAYS";

		/// <summary>
		/// Store data type decalrations
		/// </summary>
		private ArrayList	m_DataTypes;

		/// <summary>
		/// Store data type variables
		/// </summary>
		private Hashtable	m_DataTypesVar;

		/// <summary>
		/// Store TagConditions
		/// </summary>
		private Hashtable	m_TagConditions;

		/// <summary>
		/// Store RackInfos
		/// </summary>
		private Hashtable	m_RackInfos;

		/// <summary>
		/// Reflects only the latest METHOD line read: COMM sets it, while CONN, DNET, GENERIC,
		/// RACK, RIO and CONM clear it.
		/// </summary>
		private bool m_bIgnoreCONN;
		private bool m_bHaveCONM;
		private bool m_bHaveVDT;
		private bool m_bHaveRack;
		private bool m_bHaveDNet;
		private bool m_bHaveGeneric;
		private bool m_bHaveRevision;
		private bool m_bHaveRIO;

		public Module()
		{
			m_DataTypes			= new ArrayList();
			m_DataTypesVar		= new Hashtable();
			m_TagConditions		= new Hashtable();
			m_RackInfos			= new Hashtable();
			m_bIgnoreCONN		= false;
			m_bHaveCONM			= false;
			m_bHaveVDT			= false;
			m_bHaveRack			= false;
			m_bHaveDNet			= false;
			m_bHaveGeneric		= false;
			m_bHaveRevision		= false;
			m_bHaveRIO			= false;
		}

		public bool IgnoreCONN		{ get { return m_bIgnoreCONN;	} }
		public bool HaveCONM		{ get { return m_bHaveCONM;		} }
		public bool HaveVDT			{ get { return m_bHaveVDT;		} }
		public bool HaveRack		{ get { return m_bHaveRack;		} set { m_bHaveRack		 = value; } }
		public bool HaveDNet		{ get { return m_bHaveDNet;		} }
		public bool HaveGeneric		{ get { return m_bHaveGeneric;	} }
		public bool HaveRIO			{ get { return m_bHaveRIO;		} }
		public bool HaveRevision	{ get { return m_bHaveRevision;	} set { m_bHaveRevision  = value; } }
		public ArrayList DataTypes	{ get { return m_DataTypes;		} }
		public Hashtable DataTypesVar	{ get { return m_DataTypesVar;	} }
		public Hashtable RackInfos	{ get { return m_RackInfos;		} }

		private bool ReadVDTSection(StreamReader sr, string headerStr)
		{
			string sCurr;
			// Header form is "DATATYPE kind length name"; for example "DATATYPE RACK 8 T1" stores
			// a rack type of length 8 under the key T1, and int.Parse throws if the third word is
			// not an integer.
			string[] words = headerStr.Split(' ');
			if (words.Length < 4)
				return false;

			bool bRack = words[1] == "RACK";
			bool bByte = words[1] == "BYTE";
			bool bRio  = words[1] == "RIO";
			if (bRack)
				m_bHaveRack = true;
			if (bRio)
				m_bHaveRIO = true;

			int iLen = int.Parse(words[2]);
			VarDataType datatype = new VarDataType(words[3], iLen, bRack, bByte, bRio);

			while((sCurr = sr.ReadLine()) != null)
			{
				sCurr = sCurr.Trim();
				// The type is stored only when END_DATATYPE is reached; if the stream ends first
				// it is dropped and false is returned. Every other trimmed line, blank ones
				// included, becomes a sub-entry.
				if (sCurr.IndexOf("END_DATATYPE") != -1)
				{
					m_DataTypesVar[words[3]] = datatype;
					return true;
				}
				datatype.SubEntries.Add(sCurr);
			}
			return false;
		}

		private bool ReadVDATDefine(StreamReader sr)
		{
			string sCurr;
			while((sCurr = sr.ReadLine()) != null)
			{
				sCurr = sCurr.Trim();
				// The end marker is checked before DATATYPE, and any other line, even a blank one,
				// fails the whole block.
				if (sCurr.IndexOf("END_VDAT_DEFINE") != -1)
				{
					return true;
				}
				else if (sCurr.IndexOf("DATATYPE") != -1)
				{
					if (!ReadVDTSection(sr, sCurr))
						return false;
				}
				else
				{
					return false;
				}
			}
			return false;
		}

		public bool ReadDTDefine(StreamReader sr)
		{
			string sCurr = sr.ReadLine();
			if (sCurr == null)
				return false;
			// The first line must hold DT_DEFINE, or must open a VDAT_DEFINE block that is
			// followed directly by a DT_DEFINE line.
			if (sCurr.IndexOf("DT_DEFINE") == -1)
			{
				if (sCurr.IndexOf("VDAT_DEFINE") == -1)
					return false;
				if (!ReadVDATDefine(sr))
					return false;
				sCurr = sr.ReadLine();
				if (sCurr == null || sCurr.IndexOf("DT_DEFINE") == -1)
					return false;
			}
			while((sCurr = sr.ReadLine()) != null)
			{
				sCurr = sCurr.Trim();
				if (sCurr.IndexOf("END_DT_DEFINE") != -1)
				{
					return true;
				}
				// Trimmed lines, blank ones included, are appended in file order until
				// END_DT_DEFINE.
				m_DataTypes.Add(sCurr);						
			}
			return false;
		}

		public bool ReadConn(StreamReader sr, string curLine)
		{
			curLine = curLine.Trim();
			if (curLine == null)
				return false;

			// Splitting on single spaces turns repeated spaces into empty words, which shifts the
			// word positions used below.
			string[] words = curLine.Split(' ');
			if (words[0] != "METHOD" || words.Length < 2)
				return false;

			string sConnStr;
			if (words[1] == "CONN" || words[1] == "DNET" || words[1] == "GENERIC" || words[1] == "RACK"  || words[1] == "RIO" )
			{
				if (words[1] == "DNET")
				{
					m_bHaveVDT = true;
					m_bHaveDNet = true;
				}
				else if (words[1] == "GENERIC")
				{
					m_bHaveVDT = true;
					m_bHaveGeneric = true;
				}
				else if (words[1] == "RACK")
				{
					m_bHaveVDT = true;
					m_bHaveRack = true;
				}
				else if (words[1] == "RIO")
				{
					m_bHaveVDT = true;
					m_bHaveRIO = true;
				}
				// With no third word the lines go under ALWAYS, so "METHOD DNET" fills the
				// fallback list while "METHOD RACK X" is stored under X.
				m_bIgnoreCONN = false;
				if (words.Length == 2)
					sConnStr = ALWAYS;
				else
					sConnStr = words[2];
			}
			else if (words[1] == "COMM")
			{
				m_bIgnoreCONN = true;
				// COMM needs exactly one connection word after it.
				if (words.Length == 3)
				{
					sConnStr = words[2];
				}
				else
					return false;

			}
			else if (words[1] == "CONM")
			{
				m_bHaveCONM = true;
				m_bIgnoreCONN = false;
				if (words.Length != 4)
					return false;
				// The key joins two words with one space, so "METHOD CONM A B" is stored as "A B".
				sConnStr = words[2]+" "+words[3];
			}
			else
				return false;

			ArrayList lines = new ArrayList();
			while((curLine = sr.ReadLine()) != null)
			{
				curLine = curLine.Trim();
				if (curLine.IndexOf("END_METHOD") != -1)
				{
					// Both spellings point to the same list object; for example "LO_X" is also
					// stored as "ListenOnly_X". Replace changes every occurrence of the text, not
					// just the prefix.
					if (sConnStr.StartsWith("LO"))
					{
						m_TagConditions[sConnStr] = lines;
						m_TagConditions[sConnStr.Replace("LO", "ListenOnly")] = lines;
					}
					else if (sConnStr.StartsWith("ListenOnly"))
					{
						//keep both listenonly and LO.
						m_TagConditions[sConnStr] = lines;
						m_TagConditions[sConnStr.Replace("ListenOnly", "LO")] = lines;
					}
					else
					{
						m_TagConditions[sConnStr] = lines;
					}
					return true;
				}
				// A later METHOD block with the same key overwrites the earlier list.
				lines.Add(curLine);
			}
			return false;
		}

		/// <summary>
		/// If not found, look for catch all/empty string
		/// </summary>
		public ArrayList GetTags(string strConn, bool bTryAll, out bool bFound)
		{
			bFound = false;
			// An exact match wins; a null strConn goes straight to the fallback, and null with
			// bFound false comes back when neither key exists.
			if (strConn != null && m_TagConditions.ContainsKey(strConn))
			{
				bFound = true;
				return (ArrayList)m_TagConditions[strConn];
			}
			else if (bTryAll && m_TagConditions.ContainsKey(ALWAYS))
			{
				bFound = true;
				return (ArrayList)m_TagConditions[ALWAYS];
			}
			return null;
		}
	}
}
