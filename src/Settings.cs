/*
 * Keeps all user settings as public fields and saves them to a text file of Name=Value lines. Load
 * and Save find fields by reflection, so a new public instance field is saved and restored without
 * further code. The per-mode helpers pick the merge or split save mode and folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

namespace PdfMnS
{
    // 열거형 순서 = MainForm 라디오 단추 순서.
    internal enum WorkMode { Merge, Split }
    /// <summary>
    /// Enums are saved by member name, so renaming a member makes older settings files fall back to
    /// all defaults.
    /// </summary>
    internal enum SaveMode { SameFolder, SubFolder, Fixed }
    internal enum MergeOrder { Added, Name }
    internal enum SplitHow { EveryPage, Odd, Even, Range }
    internal enum SplitOut { Each, Range, Page }

    /// <summary>
    /// 사용자 설정. AppInfo.DataDir의 settings.txt에 "이름=값" 줄로 둔다.
    /// </summary>
    internal class Settings
    {
        public WorkMode Mode = WorkMode.Merge;
        public MergeOrder Order = MergeOrder.Added;
        public SplitHow How = SplitHow.EveryPage;
        public string Range = "";
        public SplitOut Out = SplitOut.Each;
        public bool OpenFolder = true;
        public SaveMode MergeSave = SaveMode.SameFolder;
        public string MergeDir = "";
        public SaveMode SplitSave = SaveMode.SameFolder;
        public string SplitDir = "";
        public int WinX, WinY, WinW, WinH;
        public bool WinMax;

        static string FilePath => Path.Combine(AppInfo.DataDir, "settings.txt");

        /// <summary>
        /// Every public instance field is saved, including window position and size.
        /// </summary>
        static IEnumerable<FieldInfo> Fields => typeof(Settings).GetFields(BindingFlags.Public | BindingFlags.Instance);

        /// <summary>
        /// 파일이 없거나 한 줄이라도 깨졌으면 기본값.
        /// </summary>
        public static Settings Load()
        {
            var s = new Settings();
            try
            {
                foreach (string line in File.ReadAllLines(FilePath, Encoding.UTF8))
                {
                    int eq = line.IndexOf('=');
                    // Lines with no name before '=' or with an unknown name are skipped, so
                    // removed fields do no harm.
                    FieldInfo f = eq > 0 ? typeof(Settings).GetField(line.Substring(0, eq)) : null;
                    if (f == null) continue;
                    string v = line.Substring(eq + 1);
                    // Enums are read by name and other types through Convert.ChangeType. If any
                    // value fails, the catch below discards the whole file.
                    f.SetValue(s, f.FieldType.IsEnum ? Enum.Parse(f.FieldType, v) : Convert.ChangeType(v, f.FieldType));
                }
                return s;
            }
            catch { return new Settings(); }
        }

        public void Save()
        {
            try
            {
                // Written without a BOM. Values use ToString, which matches what Load parses;
                // write errors are ignored.
                File.WriteAllLines(FilePath, Fields.Select(f => f.Name + "=" + f.GetValue(this)), new UTF8Encoding(false));
            }
            catch { }
        }

        public Settings Clone()
        {
            // All fields are value types or strings, which cannot change, so the copy is
            // independent of the original.
            return (Settings)MemberwiseClone();
        }

        public string Describe()
        {
            // Sent in error reports; window position and Mode are left out.
            return $"order={Order} how={How} range={Range} out={Out} merge={MergeSave}:{MergeDir} split={SplitSave}:{SplitDir}";
        }

        public SaveMode SaveOf(WorkMode m)
        {
            return m == WorkMode.Merge ? MergeSave : SplitSave;
        }

        public string DirOf(WorkMode m)
        {
            // A null folder comes back as an empty string.
            return (m == WorkMode.Merge ? MergeDir : SplitDir) ?? "";
        }

        public void SetSave(WorkMode m, SaveMode save, string dir)
        {
            if (m == WorkMode.Merge) { MergeSave = save; MergeDir = dir; }
            else { SplitSave = save; SplitDir = dir; }
        }
    }
}
