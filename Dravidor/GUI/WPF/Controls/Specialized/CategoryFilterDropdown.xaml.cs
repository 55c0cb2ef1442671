/*
 * Code-behind for a filter dropdown that exposes two bindable dependency properties: the
 * category-based filter collection it works on and a DataTemplate used for icons. Neither is
 * registered with metadata, so both stay null until they are set or bound.
 */
using Dravidor.GUI.Portable.Controls.Specialized;
using System.Windows.Controls.Primitives;
using System.Windows;
using MeldeTia.Tools;

namespace Dravidor.GUI.WPF.Controls.Specialized
{
    public partial class CategoryFilterDropdown
    {
        public CategoryFilterDropdown()
        {
            InitializeComponent();
        }

        public static readonly DependencyProperty FiltersProperty =
            DependencyProperty.Register("Filters", typeof(ICategoryBasedFilterCollection), typeof(CategoryFilterDropdown));
        public ICategoryBasedFilterCollection Filters { get { return (ICategoryBasedFilterCollection)GetValue(FiltersProperty); } set { SetValue(FiltersProperty, value); } }


        public static readonly DependencyProperty IconTemplateProperty =
            DependencyProperty.Register("IconTemplate", typeof(DataTemplate), typeof(CategoryFilterDropdown));
        public DataTemplate IconTemplate { get { return (DataTemplate)GetValue(IconTemplateProperty); } set { SetValue(IconTemplateProperty, value); } }
    }
}
