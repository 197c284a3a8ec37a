// Stand-in for Telerik Reporting (see README.md): the report and its items, a tree of named
// items, each with a style, child items and property bindings.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Telerik.Reporting.Drawing;

namespace Telerik.Reporting
{
    public abstract partial class ReportItemBase
    {
        private Style style;

        protected ReportItemBase()
        {
            Items = new ItemCollection(this);
        }

        public string Name { get; set; }

        public Style Style
        {
            get => style ??= new Style();
            set => style = value;
        }

        public ItemCollection Items { get; }

        /// <summary>Expressions that set the item's properties while the report is processed.</summary>
        public Collection<Binding> Bindings { get; } = new Collection<Binding>();

        /// <summary>The report that holds the item (a report is its own).</summary>
        public Report Report => this as Report ?? Parent?.Report;

        internal ReportItemBase Parent { get; set; }

        /// <summary>The child items, each told whom it belongs to.</summary>
        public partial class ItemCollection : Collection<ReportItemBase>
        {
            private readonly ReportItemBase owner;

            internal ItemCollection(ReportItemBase owner)
            {
                this.owner = owner;
            }

            /// <summary>The items that are of the given type, among the children or, if recursive, at any depth.</summary>
            public ReportItemBase[] Find(Type type, bool recursive)
            {
                List<ReportItemBase> found = new List<ReportItemBase>();
                foreach (ReportItemBase item in this)
                {
                    if (type.IsInstanceOfType(item))
                        found.Add(item);
                    if (recursive)
                        found.AddRange(item.Items.Find(type, true));
                }
                return found.ToArray();
            }

            protected override void InsertItem(int index, ReportItemBase item)
            {
                item.Parent = owner;
                base.InsertItem(index, item);
            }

            protected override void SetItem(int index, ReportItemBase item)
            {
                this[index].Parent = null;
                item.Parent = owner;
                base.SetItem(index, item);
            }

            protected override void RemoveItem(int index)
            {
                this[index].Parent = null;
                base.RemoveItem(index);
            }

            protected override void ClearItems()
            {
                foreach (ReportItemBase item in this)
                    item.Parent = null;
                base.ClearItems();
            }
        }
    }

    /// <summary>A report: sections of items, its parameters, and the data sources its items read.</summary>
    public partial class Report : ReportItemBase, IDisposable
    {
        public ReportParameterCollection ReportParameters { get; } = new ReportParameterCollection();

        /// <summary>The data sources the template declares.</summary>
        internal IList DataSources { get; } = new List<object>();

        public void Dispose()
        {
            Items.Clear();
            DataSources.Clear();
        }
    }

    public partial class ReportSection : ReportItemBase
    {
    }

    /// <summary>Repeats its items for each row of its data.</summary>
    public partial class List : ReportItemBase
    {
    }

    public partial class Panel : ReportItemBase
    {
    }

    /// <summary>Shows another report, the one its ReportSource gives.</summary>
    public partial class SubReport : ReportItemBase
    {
        public ReportSource ReportSource { get; set; }
    }

    /// <summary>An expression (e.g. "= Fields.Name") that sets the property at Path.</summary>
    public partial class Binding
    {
        public string Path { get; set; }

        public string Expression { get; set; }
    }

    public partial class ReportParameter
    {
        public string Name { get; set; }

        public object Value { get; set; }
    }

    public partial class ReportParameterCollection : Collection<ReportParameter>
    {
    }

    /// <summary>Where a report comes from, and the values handed to its parameters.</summary>
    public abstract partial class ReportSource
    {
        public Collection<Parameter> Parameters { get; } = new Collection<Parameter>();
    }

    /// <summary>A report object already made.</summary>
    public partial class InstanceReportSource : ReportSource
    {
        public IReportDocument ReportDocument { get; set; }

        public override string ToString() => ReportDocument?.Name ?? base.ToString();
    }

    /// <summary>A report template file, which is how a template names a sub report.</summary>
    public partial class UriReportSource : ReportSource
    {
        public string Uri { get; set; }

        public override string ToString() => Uri ?? base.ToString();
    }

    /// <summary>A value, or an expression such as "= Fields.Name", handed to a report parameter.</summary>
    public partial class Parameter
    {
        public Parameter()
        {
        }

        public Parameter(string name, object value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; set; }

        public object Value { get; set; }
    }

    /// <summary>Data made by an object: DataSource is its type (or the object itself).</summary>
    public partial class ObjectDataSource
    {
        public string Name { get; set; }

        public object DataSource { get; set; }

        public ObjectDataSourceParameterCollection Parameters { get; } = new ObjectDataSourceParameterCollection();
    }

    public partial class ObjectDataSourceParameter
    {
        public string Name { get; set; }

        public Type Type { get; set; }

        public object Value { get; set; }
    }

    /// <summary>The values handed to the data source's method, found by name.</summary>
    public partial class ObjectDataSourceParameterCollection : Collection<ObjectDataSourceParameter>
    {
        public ObjectDataSourceParameter this[string name] => this.First(p => p.Name == name);

        public bool Contains(string name) => this.Any(p => p.Name == name);

        public ObjectDataSourceParameter Add(string name, Type type, object value)
        {
            ObjectDataSourceParameter parameter = new ObjectDataSourceParameter { Name = name, Type = type, Value = value };
            Add(parameter);
            return parameter;
        }
    }
}
