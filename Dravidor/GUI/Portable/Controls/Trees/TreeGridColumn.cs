/*
 * Builds the cell layout shared by tree columns and TreeListBox items: a two-column Grid. Its
 * auto-sized left column shows the cell template from TreeGridCellHost, and its star-sized right
 * column shows the caller's node template. TreeGridColumn applies this layout as its CellTemplate
 * whenever Template is set.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Markup;

namespace Dravidor.GUI.Portable.Controls.Trees
{
    [ContentProperty(nameof(Template))]
    public class TreeGridColumn : GridViewColumn
    {
        DataTemplate _CellTemplate;

        public static FrameworkElementFactory CreatePrimaryColumnGridTemplate(DataTemplate template)
        {
            var element = new FrameworkElementFactory(typeof(Grid));

            var col1 = new FrameworkElementFactory(typeof(ColumnDefinition));
            var col2 = new FrameworkElementFactory(typeof(ColumnDefinition));

            col1.SetValue(ColumnDefinition.WidthProperty, new GridLength(1, GridUnitType.Auto));
            col2.SetValue(ColumnDefinition.WidthProperty, new GridLength(1, GridUnitType.Star));

            element.AppendChild(col1);
            element.AppendChild(col2);


            //First column - static elements
            FrameworkElementFactory factory1 = new FrameworkElementFactory(typeof(ContentPresenter));
            factory1.SetValue(ContentPresenter.ContentTemplateProperty, TreeGridCellHost.CreateGridCellTemplate());
            // An empty Binding passes the row's whole data context to both presenters.
            factory1.SetBinding(ContentPresenter.ContentProperty, new System.Windows.Data.Binding { });
            factory1.SetValue(Grid.ColumnProperty, 0);

            element.AppendChild(factory1);

            //Second column - node template
            FrameworkElementFactory factory2 = new FrameworkElementFactory(typeof(ContentPresenter));
            factory2.SetValue(ContentPresenter.ContentTemplateProperty, template);
            factory2.SetBinding(ContentPresenter.ContentProperty, new System.Windows.Data.Binding { });
            factory2.SetValue(Grid.ColumnProperty, 1);
            element.AppendChild(factory2);
            return element;
        }

        public DataTemplate Template
        {
            get => _CellTemplate; set
            {
                _CellTemplate = value;

                // Each assignment builds a new template, so setting Template again replaces the
                // whole cell layout, while the unwrapped template stays readable through Template.
                this.CellTemplate = new DataTemplate { VisualTree = CreatePrimaryColumnGridTemplate(value) };
            }
        }
    }
}
