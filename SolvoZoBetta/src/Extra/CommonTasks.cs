/*
 * Keeps a usage-ranked list of tasks, stored in tasks.xml, and exposes the ten best-ranked ones as
 * an observable collection. A constructed CommonTasks registers itself as the static instance. The
 * static AddUpdateTask, AddDefaultTask, AddSpecialTask and RemoveTask methods forward to that
 * instance. Load reads the file into an empty list, merges and prunes entries in CleanupTaskList,
 * then fills the top list. Every add or remove re-sorts the full list and rebuilds the top list.
 * Tasks are identified by Name plus Extra only, so adding one again updates the existing entry
 * instead of creating a new one.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Xml;

namespace SolvoZo.Betta.Extra
{
    public class CommonTasks
    {
        /// <summary>
        /// One remembered task. Equals, GetHashCode and list lookups use only Name plus Extra,
        /// while Count and LastUsed drive the ranking in CompareTo.
        /// </summary>
        public class Task : IComparable, INotifyPropertyChanged
        {
            public string Name { get; set; }
            public string Extra { get; set; }
            public string Title { get; set; }
            public string SubTitle { get; set; }
            public string Icon { get; set; }
            public int Count { get; set; }
            public DateTime LastUsed { get; set; }

            public Task()
            {
            }

            public Task(string name, string extra)
            {
                Name = name;
                Extra = extra;
            }

            /// <summary>
            /// The full constructor marks a task as used once, just now. Load then overwrites Count
            /// and LastUsed with the stored values.
            /// </summary>
            public Task(string name, string extra, string title, string subtitle, string icon)
            {
                Name = name;
                Extra = extra;
                Title = title;
                SubTitle = subtitle;
                Icon = icon;
                Count = 1;
                LastUsed = DateTime.Now;
            }

            public override int GetHashCode()
            {
                // Combines the hashes of Name and Extra, treating null as 0, so tasks that are
                // equal by Name and Extra always get the same hash.
                return ((17 * 23) + (Name != null ? Name.GetHashCode() : 0)) * 23 + (Extra != null ? Extra.GetHashCode() : 0);
            }

            public bool Equals(Task value)
            {
                if (value == null)
                    return false;

                if (ReferenceEquals(this, value))
                    return true;

                // Object.Equals handles nulls, so two tasks with the same Name and a null Extra
                // compare equal.
                return Object.Equals(Name, value.Name) && Object.Equals(Extra, value.Extra);
            }

            public override bool Equals(object obj)
            {
                Task typedValue = obj as Task;
                if (typedValue == null)
                    return false;

                return Equals(typedValue);
            }

            /// <summary>
            /// Orders higher Count first, then more recent LastUsed first, by comparing the other
            /// task against this one. A task with Count 5 sorts before one with Count 2. Anything
            /// that isn't a Task, including null, throws NotSupportedException.
            /// </summary>
            public int CompareTo(object obj)
            {
                if (obj is Task)
                {
                    int result = ((Task)obj).Count.CompareTo(Count);
                    if (result == 0)
                        return ((Task)obj).LastUsed.CompareTo(LastUsed);
                    return result;
                }
                throw new NotSupportedException();
            }

            /// <summary>
            /// Builds a new BitmapImage on every read. It uses the ImageManager path for Icon, or
            /// the "bullet" image when ImageManager reports that Icon does not exist.
            /// </summary>
            public ImageSource Image
            {
                get
                {
                    if (GUILibrary.Resources.ImageManager.Exists(Icon))
                        return new System.Windows.Media.Imaging.BitmapImage(new System.Uri(GUILibrary.Resources.ImageManager.GetPath(Icon)));
                    else
                        return new System.Windows.Media.Imaging.BitmapImage(new System.Uri(GUILibrary.Resources.ImageManager.GetPath("bullet")));
                }
            }

            public event PropertyChangedEventHandler? PropertyChanged;
        }

        /// <summary>
        /// Set by the most recently constructed CommonTasks; the static entry points act on it.
        /// </summary>
        private static CommonTasks instance = null;

        /// <summary>
        /// Maximum number of entries copied into TopList.
        /// </summary>
        private const int TOP_TASK_COUNT = 10;
        private const string TASKS_FILE = "tasks.xml";

        private string fullPath;
        private List<Task> tasks;
        private ObservableCollection<Task> topTasks;
        /// <summary>
        /// Optional predicate applied when the top list is rebuilt. Setting it has no effect until
        /// the next Load, add or remove rebuilds the list.
        /// </summary>
        public Func<Task, bool>? Filter { get; set; }

        public CommonTasks(string path)
        {
            tasks = new List<Task>();
            topTasks = new ObservableCollection<Task>();

            this.fullPath = Path.Combine(path, TASKS_FILE);
            // Registers this object for the static methods, replacing any earlier one.
            CommonTasks.instance = this;
        }

        public void Load()
        {
            // Loading only happens into an empty list. Repeated calls, or a call after tasks were
            // already added, leave the list as it is.
            if (tasks.Count > 0)
                return;

            try
            {
                if (File.Exists(fullPath))
                {
                    XmlDocument doc = new XmlDocument();
                    doc.Load(fullPath);
                    XmlNode? commonTask = doc.DocumentElement;
                    if (commonTask != null)
                    {
                        // Each child element is read as one task, and the stored Count and
                        // LastUsed replace the constructor's defaults of 1 and now.
                        foreach (XmlNode node in commonTask.ChildNodes)
                        {
                            string name = node.Attributes["Name"].Value;
                            string extra = node.Attributes["Extra"].Value;
                            string title = node.Attributes["Title"].Value;
                            string subTitle = node.Attributes["SubTitle"].Value;
                            string icon = node.Attributes["Icon"].Value;
                            int count = int.Parse(node.Attributes["Count"].Value);
                            DateTime lastUsed = DateTime.Parse(node.Attributes["LastUsed"].Value);
                            tasks.Add(new Task(name, extra, title, subTitle, icon) { Count = count, LastUsed = lastUsed });
                        }
                    }
                }
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
            catch (XmlException)
            {
            }
             
            // Runs whether or not reading succeeded. After an I/O, access or XML error, the list
            // holds whatever tasks were added before the failure, possibly none.
            CleanupTaskList();
            PopulateTopList();
        }

        private void CleanupTaskList()
        {
            foreach (Task task in tasks)
            {
                if (task.Name == "Transfer") // rename backwards compatibility
                    task.Name = "TransferWindow";
                else if (task.Name == "Calibrations") // rename backwards compatibility
                    task.Name = "CalibrationTab";
            }
            List<Task> groups = new List<Task>();
            // Renaming runs first so that an entry under a legacy name merges with one under its
            // new name. Grouping by an anonymous type compares Name and Extra by value. Each group
            // keeps its most recently used entry and sums the counts, so entries with counts 3 and
            // 4 become one entry with Count 7 and the later LastUsed.
            foreach (var group in tasks.GroupBy(x => new { x.Name, x.Extra })) // merge duplicate entries
            {
                Task newTask = group.OrderBy(x => x.LastUsed).Last();
                newTask.Count = group.Sum(x => x.Count);
                groups.Add(newTask);
            }
            tasks = groups;
            tasks.RemoveAll(x => x.Name == "OrganisationTab"); // don't show organisation button in common tasks
            tasks.RemoveAll(x => x.LastUsed < DateTime.Now.AddMonths(-3)); // clean out any tasks unused in the last 3 months
        }

        public void Save()
        {
            try
            {
                // Rewrites the whole file from the in-memory list. I/O, access and XML errors are
                // swallowed and the save is simply not done.
                XmlWriter textWriter = new XmlTextWriter(fullPath, System.Text.Encoding.UTF8);
                textWriter.WriteStartDocument();
                textWriter.WriteStartElement("CommonTasks");

                foreach (Task task in tasks)
                {
                    // A Count of int.MaxValue marks tasks added through AddSpecialTask; these are
                    // added again at runtime instead of being stored.
                    if (task.Count != int.MaxValue) // don't save special tasks
                    {
                        textWriter.WriteStartElement("Task");
                        textWriter.WriteAttributeString("Name", task.Name);
                        textWriter.WriteAttributeString("Extra", task.Extra);
                        textWriter.WriteAttributeString("Title", task.Title);
                        textWriter.WriteAttributeString("SubTitle", task.SubTitle);
                        textWriter.WriteAttributeString("Icon", task.Icon);
                        textWriter.WriteAttributeString("Count", task.Count.ToString());
                        // The "s" sortable format is what DateTime.Parse reads back in Load.
                        textWriter.WriteAttributeString("LastUsed", task.LastUsed.ToString("s"));
                        textWriter.WriteEndElement();
                    }
                }
                textWriter.WriteEndElement();
                textWriter.WriteEndDocument();
                textWriter.Close();
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
            catch (XmlException)
            {
            }

        }

        private void PopulateTopList()
        {
            // Sorts the master list in place with Task.CompareTo, so tasks itself stays in ranking
            // order.
            tasks.Sort();
            IEnumerable<Task> results = tasks;
            if (Filter != null)
                results = results.Where(Filter);
            // The same ObservableCollection is cleared and refilled rather than replaced, so
            // anything bound to TopList sees the change through collection notifications.
            topTasks.Clear();
            int count = 0;
            foreach (Task task in results)
            {
                topTasks.Add(task);
                ++count;
                if (count >= TOP_TASK_COUNT)
                    return;
            }
        }

        public System.Collections.ObjectModel.ObservableCollection<Task> TopList
        {
            get { return topTasks; }
        }

        /// <summary>
        /// Records one use of a task. An existing entry gets its display details and LastUsed
        /// refreshed; a new task starts with Count 1 and LastUsed now.
        /// </summary>
        private void Add(string name, string extra, string title, string subtitle, string icon, bool noCount)
        {
            // A probe holding only Name and Extra is enough for IndexOf, because Task equality
            // ignores every other field.
            Task task = new Task(name, extra);
            int index = tasks.IndexOf(task);
            if (index >= 0)
            {
                task = tasks[index];
                // A count of int.MaxValue is left alone so special tasks stay pinned and don't
                // overflow. noCount refreshes the display details and LastUsed without raising the
                // rank.
                if (task.Count != int.MaxValue && !noCount)
                    task.Count++;
                task.Title = title;
                task.SubTitle = subtitle;
                task.Icon = icon;
                task.LastUsed = DateTime.Now;
            }
            else
                tasks.Add(new Task(name, extra, title, subtitle, icon));

            PopulateTopList();
        }

        /// <summary>
        /// Raises an existing task's Count to at least minCount, and updates LastUsed only when it
        /// does. With minCount 5, a count of 3 becomes 5 while a count of 8 stays 8. Only Title is
        /// refreshed on an existing task, and a new task starts at minCount.
        /// </summary>
        private void Add(string name, string extra, string title, string subtitle, string icon, int minCount)
        {
            Task task = new Task(name, extra);
            int index = tasks.IndexOf(task);
            if (index >= 0)
            {
                task = tasks[index];
                if (task.Count < minCount)
                {
                    task.Count = minCount;
                    task.LastUsed = DateTime.Now;
                }
                task.Title = title;
            }
            else
                tasks.Add(new Task(name, extra, title, subtitle, icon) { Count = minCount });
            PopulateTopList();
        }

        private void Remove(Task task)
        {
            // List.Remove uses Task.Equals, so any task with the same Name and Extra removes the
            // stored entry.
            tasks.Remove(task);
            PopulateTopList();
        }

        /// <summary>
        /// Each of these static entry points silently does nothing until a CommonTasks has been
        /// constructed.
        /// </summary>
        public static void AddUpdateTask(string name, string extra, string title, string subtitle, string icon, bool noCount=false)
        {
            if (instance == null)
                return;
            instance.Add(name, extra, title, subtitle, icon, noCount);
        }

        public static void AddDefaultTask(string name, string extra, string title, string subtitle, string icon, int defaultScore)
        {
            if (instance == null)
                return;
            instance.Add(name, extra, title, subtitle, icon, defaultScore);
        }

        public static void AddSpecialTask(string name, string extra, string title, string subtitle, string icon)
        {
            if (instance == null)
                return;
            // int.MaxValue ranks the task above every counted task and keeps it out of the saved
            // file.
            instance.Add(name, extra, title, subtitle, icon, int.MaxValue);
        }

        public static void RemoveTask(Task task)
        {
            // Requires a constructed CommonTasks, since instance is used directly here.
            instance.Remove(task);
        }
    }
}
