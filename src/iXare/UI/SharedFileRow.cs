/*
 * Presents a shared file as a display row, built either from a received publish message or from a
 * local share entity. Both constructors split the full name, copy size, piece length and hash, and
 * format the three timestamps as text once.
 */
using System.IO;
using System.Windows.Forms;

using Dalrarel.Tools;
using Dalrarel.iXare.Tools;
using Dalrarel.iXare.Core;
using Dalrarel.iXare.Core.SharePublish;

namespace Dalrarel.iXare.UI {
	[global::System.Reflection.Obfuscation(Exclude = true)]
	public class SharedFileRow
    {
		/// <summary>
		/// Null when the row was built from a publish message.
		/// </summary>
		ShareEntity shareEntity;
		string fileHash, keywords, comments;

        internal SharedFileRow(MPublish pMsg)
        {
			SetFileName(pMsg.Name);

			Size = pMsg.Size;
			PieceLength = pMsg.PieceLength;
			fileHash = pMsg.FileHash;

			// Publish message times are converted to local time before formatting, while entity
			// times are formatted as given.
			CreateTime = MathFormat.FormatTime(pMsg.CreationTime.ToLocalTime());
			LastAccessTime = MathFormat.FormatTime(pMsg.LastAccessTime.ToLocalTime());
			LastWriteTime = MathFormat.FormatTime(pMsg.WriteTime.ToLocalTime());

			keywords = pMsg.Keywords;
			comments = pMsg.Description;
        }

		internal SharedFileRow(ShareEntity se) {
			shareEntity = se;
			SetFileName(se.EntityInfo.FullName);

			Size = se.EntityInfo.Length;
			PieceLength = se.PieceLength;
			fileHash = se.FileHash;

			CreateTime = MathFormat.FormatTime(se.EntityInfo.CreationTime);
			LastWriteTime = MathFormat.FormatTime(se.EntityInfo.LastWriteTime);
			LastAccessTime = MathFormat.FormatTime(se.EntityInfo.LastAccessTime);

			keywords = se.Keywords;
			comments = se.Comments;
		}

		/// <summary>
		/// GetFileNameWithoutExtension strips only the last extension, e.g. a name ending
		/// report.tar.gz gives FileName report.tar and Extension .gz.
		/// </summary>
		private void SetFileName(string fullName) {
			this.FullName = fullName;

			FileName = Path.GetFileNameWithoutExtension(FullName);
			Extension = Path.GetExtension(FullName);
		}

		public override string ToString() {
			return string.Format("{0}{1} ({2})", FileName, Extension, this.SizeText);
		}
 
		internal string FullName {
			get;
			private set;
		}

		internal long Size {
			get;
			private set;
		}

		internal int PieceLength {
			get; 
			private set;
		}

		public string FileName {
			get;
			private set;
		}

		public string Extension {
			get;
			private set;
		}

		public string SizeText {
			get { return MathFormat.Format(Size); }
		}

		public string CreateTime {
			get; 
			private set;
		}

		public string LastWriteTime {
			get;
			private set;
		}

		public string LastAccessTime {
			get;
			private set;
		}

		/// <summary>
		/// An entity-built row reads the entity's hash on each call, so a hash set after
		/// construction still shows; a message-built row returns the copied value.
		/// </summary>
		internal string FileHash {
			get {
				if (shareEntity != null) 
					return shareEntity.FileHash;				
				return fileHash;
			}
		}
	}
}
