/*
 * Describes one backup: name, file path, creation date, integer checksum, a comment and a backup
 * type. AdditionalInfoShort derives a shortened comment for display and is not mapped. All other
 * setters notify and re-validate through BaseEntity.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace VALRELIO.Entities
{
    [Serializable]
    public class BackupInfo : BaseEntity
    {
        private string name;
        private string fullPath;
        private DateTime createDate;
        private int checksum;
        private string additionalInfo;
        private BackupType type;

        [Required]
        [Display(Name = "Name")]
        public string Name
        {
            get { return name; }
            set { name = value; RaisePropertyChanged("Name"); }
        }

        [Display(Name = "Pfad")]
        public string FullPath
        {
            get { return fullPath; }
            set { fullPath = value; RaisePropertyChanged("FullPath"); }
        }

        [Display(Name = "Datum")]
        public DateTime CreateDate
        {
            get { return createDate; }
            set { createDate = value; RaisePropertyChanged("CreateDate"); }
        }

        [Display(Name = "Prüfsumme")]
        public int Checksum
        {
            get { return checksum; }
            set { checksum = value; RaisePropertyChanged("Checksum"); }
        }

        [Display(Name = "Zusätzliche Informationen")]
        public string AdditionalInfo
        {
            get { return additionalInfo; }
            set { additionalInfo = value; RaisePropertyChanged("AdditionalInfo"); }
        }

        [NotMapped]
        [Display(Name = "Kommentar")]
        public string AdditionalInfoShort
        {
            get
            {
                // Comments over 20 characters are cut to 20 and get "..." appended. A 25-character
                // comment therefore becomes 23 characters, a comment of exactly 20 is returned
                // unchanged, and null or empty is returned as is.
                if (!String.IsNullOrEmpty(AdditionalInfo) && AdditionalInfo.Length > 20)
                {
                    return AdditionalInfo.Substring(0, 20) + "...";
                }
                else
                {
                    return AdditionalInfo;
                }
            }

            // Assignments are discarded; the value is always derived from AdditionalInfo.
            set
            {
            }
        }

        [Display(Name = "Backup-Typ")]
        public BackupType Type
        {
            get { return type; }
            set { type = value; RaisePropertyChanged("Type"); }
        }
    }
}
