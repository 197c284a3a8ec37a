// Stand-in for Telerik UI for WPF (see README.md): the grid view as a WPF DataGrid, its data
// columns, its new-row and edit events, and its export to CSV or Excel XML.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Telerik.Windows.Controls.GridView;

namespace Telerik.Windows.Controls
{
    public enum ExportFormat
    {
        Csv,
        ExcelML
    }

    public enum GridViewNewRowPosition
    {
        None,
        Top,
        Bottom
    }

    public class GridViewExportOptions
    {
        public ExportFormat Format { get; set; }

        public bool ShowColumnHeaders { get; set; }

        /// <summary>The stand-in has no footers, so these export none either way.</summary>
        public bool ShowColumnFooters { get; set; }

        public bool ShowGroupFooters { get; set; }

        public Encoding Encoding { get; set; } = Encoding.UTF8;
    }

    public class GridViewCsvExportOptions : GridViewExportOptions
    {
        public string ColumnDelimiter { get; set; } = ",";
    }

    /// <summary>A column width in device-independent units.</summary>
    public struct GridViewLength
    {
        public GridViewLength(double value)
        {
            Value = value;
        }

        public double Value { get; }

        public static implicit operator DataGridLength(GridViewLength length) => new DataGridLength(length.Value);
    }

    /// <summary>
    /// A column that shows its CellTemplate for the row's item, else the value at DataMemberBinding
    /// in DataFormatString, edited in a text box.
    /// </summary>
    public partial class GridViewDataColumn : DataGridBoundColumn
    {
        private Binding dataMemberBinding;

        public Binding DataMemberBinding
        {
            get => dataMemberBinding;
            set => Binding = dataMemberBinding = value;
        }

        public DataTemplate CellTemplate { get; set; }

        public string DataFormatString { get; set; }

        public new GridViewLength Width
        {
            get => new GridViewLength(base.Width.DisplayValue);
            set => base.Width = value;
        }

        protected override FrameworkElement GenerateElement(DataGridCell cell, object dataItem)
        {
            if (CellTemplate != null)
                return new ContentPresenter { ContentTemplate = CellTemplate, Content = dataItem };
            TextBlock text = new TextBlock { Margin = new Thickness(2, 0, 2, 0), VerticalAlignment = VerticalAlignment.Center };
            if (dataMemberBinding != null)
                text.SetBinding(TextBlock.TextProperty, new Binding { Path = dataMemberBinding.Path, Mode = BindingMode.OneWay, StringFormat = Format() });
            return text;
        }

        protected override FrameworkElement GenerateEditingElement(DataGridCell cell, object dataItem)
        {
            if (CellTemplate != null || dataMemberBinding == null)
                return GenerateElement(cell, dataItem);
            TextBox box = new TextBox();
            box.SetBinding(TextBox.TextProperty, new Binding { Path = dataMemberBinding.Path, Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged, StringFormat = Format() });
            return box;
        }

        /// <summary>The cell's text for the item, as the column shows it.</summary>
        internal string GetText(object item)
        {
            ContentControl probe = new ContentControl();
            probe.SetBinding(ContentControl.ContentProperty, new Binding { Path = dataMemberBinding.Path, Source = item, Mode = BindingMode.OneWay });
            object value = probe.Content;
            return value is IFormattable formattable && DataFormatString != null
                ? formattable.ToString(DataFormatString, CultureInfo.CurrentCulture)
                : Convert.ToString(value, CultureInfo.CurrentCulture);
        }

        private string Format() => DataFormatString == null ? null : "{0:" + DataFormatString + "}";
    }

    /// <summary>
    /// A data grid. New rows (CanUserInsertRows with a NewRowPosition) come from AddingNewDataItem,
    /// CellEditEnded follows each committed or cancelled cell edit, and Items removes from the
    /// list the grid shows.
    /// </summary>
    [System.Windows.Markup.ContentProperty(nameof(Columns))]
    public partial class RadGridView : DataGrid
    {
        private bool canUserInsertRows;
        private GridViewNewRowPosition newRowPosition;

        public RadGridView()
        {
            Items = new DataItemCollection(this);
            CanUserAddRows = false;
        }

        public event EventHandler<GridViewAddingNewEventArgs> AddingNewDataItem;

        public event EventHandler<GridViewCellEditEndedEventArgs> CellEditEnded;

        public new DataItemCollection Items { get; }

        /// <summary>The stand-in has no grouping, so there is no group panel to show.</summary>
        public bool ShowGroupPanel { get; set; }

        public Visibility RowIndicatorVisibility
        {
            get => HeadersVisibility.HasFlag(DataGridHeadersVisibility.Row) ? Visibility.Visible : Visibility.Collapsed;
            set => HeadersVisibility = value == Visibility.Visible ? DataGridHeadersVisibility.All : DataGridHeadersVisibility.Column;
        }

        public bool CanUserInsertRows
        {
            get => canUserInsertRows;
            set
            {
                canUserInsertRows = value;
                CanUserAddRows = canUserInsertRows && newRowPosition != GridViewNewRowPosition.None;
            }
        }

        /// <summary>Where the row for a new item shows; the stand-in always puts it at the bottom.</summary>
        public GridViewNewRowPosition NewRowPosition
        {
            get => newRowPosition;
            set
            {
                newRowPosition = value;
                CanUserInsertRows = canUserInsertRows;
            }
        }

        /// <summary>Shown as the tool tip of the row for a new item.</summary>
        public object GridViewNewRowContent { get; set; }

        public GridViewRow RowInEditMode { get; private set; }

        protected override DependencyObject GetContainerForItemOverride() => new GridViewRow();

        protected override void PrepareContainerForItemOverride(DependencyObject element, object item)
        {
            base.PrepareContainerForItemOverride(element, item);
            ((DataGridRow)element).ToolTip = item == CollectionView.NewItemPlaceholder ? GridViewNewRowContent : null;
        }

        protected override void OnBeginningEdit(DataGridBeginningEditEventArgs e)
        {
            base.OnBeginningEdit(e);
            if (!e.Cancel)
                RowInEditMode = e.Row as GridViewRow;
        }

        protected override void OnRowEditEnding(DataGridRowEditEndingEventArgs e)
        {
            base.OnRowEditEnding(e);
            RowInEditMode = null;
        }

        protected override void OnAddingNewItem(AddingNewItemEventArgs e)
        {
            GridViewAddingNewEventArgs args = new GridViewAddingNewEventArgs();
            AddingNewDataItem?.Invoke(this, args);
            e.NewItem = args.NewObject ?? e.NewItem;
            base.OnAddingNewItem(e);
        }

        protected override void OnCellEditEnding(DataGridCellEditEndingEventArgs e)
        {
            base.OnCellEditEnding(e);
            // Raised once the edit has reached the item.
            Dispatcher.BeginInvoke(new Action(() => CellEditEnded?.Invoke(this, new GridViewCellEditEndedEventArgs())));
        }

        /// <summary>Writes the rows (with a header row if asked) of the columns that have a DataMemberBinding.</summary>
        public void Export(Stream stream, GridViewExportOptions options)
        {
            List<GridViewDataColumn> columns = Columns.OfType<GridViewDataColumn>().Where(c => c.DataMemberBinding != null).OrderBy(c => c.DisplayIndex).ToList();
            List<IEnumerable<string>> rows = new List<IEnumerable<string>>();
            if (options.ShowColumnHeaders)
                rows.Add(columns.Select(c => Convert.ToString(c.Header, CultureInfo.CurrentCulture)));
            foreach (object item in Items)
                rows.Add(columns.Select(c => c.GetText(item)).ToList());
            using StreamWriter writer = new StreamWriter(stream, options.Encoding ?? Encoding.UTF8, 4096, true);
            if (options.Format == ExportFormat.ExcelML)
            {
                writer.Write("<?xml version=\"1.0\"?><Workbook xmlns=\"urn:schemas-microsoft-com:office:spreadsheet\" xmlns:ss=\"urn:schemas-microsoft-com:office:spreadsheet\"><Worksheet ss:Name=\"Sheet1\"><Table>");
                foreach (IEnumerable<string> row in rows)
                    writer.Write("<Row>" + string.Concat(row.Select(cell => "<Cell><Data ss:Type=\"String\">" + SecurityElement.Escape(cell) + "</Data></Cell>")) + "</Row>");
                writer.Write("</Table></Worksheet></Workbook>");
                return;
            }
            string delimiter = (options as GridViewCsvExportOptions)?.ColumnDelimiter ?? ",";
            foreach (IEnumerable<string> row in rows)
                writer.WriteLine(string.Join(delimiter, row.Select(cell => cell.Contains(delimiter) || cell.Contains('"') || cell.Contains('\n') ? "\"" + cell.Replace("\"", "\"\"") + "\"" : cell)));
        }
    }

    /// <summary>A grid row; CommitEdit ends the edit of its grid's current row.</summary>
    public partial class GridViewRow : DataGridRow
    {
        public void CommitEdit() => (ItemsControl.ItemsControlFromItemContainer(this) as DataGrid)?.CommitEdit(DataGridEditingUnit.Row, true);
    }

    /// <summary>The grid's items without the row for a new item; Remove takes an item out of the list the grid shows.</summary>
    public class DataItemCollection : IEnumerable
    {
        private readonly DataGrid grid;

        internal DataItemCollection(DataGrid grid)
        {
            this.grid = grid;
        }

        public int Count => this.Cast<object>().Count();

        public void Remove(object item)
        {
            if (grid.ItemsSource != null)
                ((IEditableCollectionView)grid.Items).Remove(item);
            else
                grid.Items.Remove(item);
        }

        public IEnumerator GetEnumerator() => grid.Items.Cast<object>().Where(i => i != CollectionView.NewItemPlaceholder).GetEnumerator();
    }
}

namespace Telerik.Windows.Controls.GridView
{
    public class GridViewAddingNewEventArgs : EventArgs
    {
        /// <summary>The item to add; left null, the grid makes one with the item type's constructor.</summary>
        public object NewObject { get; set; }
    }

    public class GridViewCellEditEndedEventArgs : EventArgs
    {
    }
}
