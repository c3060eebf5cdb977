/*
 * Defines three control templates in code for MainView: content inside a rounded border, a bare
 * content presenter, and a tab item with a side strip that marks selection. Each template links
 * its parts to the templated control through TemplateBinding, so values and styles set on that
 * control reach the parts built here. Named parts are registered in the template's name scope so
 * they can be found by name there.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media.Immutable;
using Avalonia.Threading;

namespace syrifen.Views
{
    public partial class MainView : UserControl
    {
        /// <summary>
        /// The corner radius is fixed here rather than bound, so setting CornerRadius on the
        /// templated control does not change this border.
        /// </summary>
        private static readonly FuncControlTemplate RoundedContentTemplate = new FuncControlTemplate((parent, scope) =>
        {
            var border = new Border
            {
                Name = "Normal_Border",
                CornerRadius = new CornerRadius(4)
            };
            // Registering the border under the same name as its Name makes it findable by that
            // name within the template scope.
            scope.Register("Normal_Border", border);
            border.Bind(Border.BackgroundProperty, new TemplateBinding(TemplatedControl.BackgroundProperty));
            border.Bind(Border.BorderBrushProperty, new TemplateBinding(TemplatedControl.BorderBrushProperty));
            border.Bind(Border.BorderThicknessProperty, new TemplateBinding(TemplatedControl.BorderThicknessProperty));

            var presenter = new ContentPresenter();
            border.Child = presenter;
            // The presenter receives the content and its template along with foreground, font size
            // and weight, so text settings on the control show in the content.
            presenter.Bind(ContentPresenter.ContentProperty, new TemplateBinding(ContentControl.ContentProperty));
            presenter.Bind(ContentPresenter.ContentTemplateProperty, new TemplateBinding(ContentControl.ContentTemplateProperty));
            presenter.Bind(ContentPresenter.ForegroundProperty, new TemplateBinding(TemplatedControl.ForegroundProperty));
            presenter.Bind(ContentPresenter.FontSizeProperty, new TemplateBinding(TemplatedControl.FontSizeProperty));
            presenter.Bind(ContentPresenter.FontWeightProperty, new TemplateBinding(TemplatedControl.FontWeightProperty));
            // The control's content-alignment properties become the presenter's own alignment,
            // which places the content inside the border; for example, HorizontalContentAlignment
            // set to Center centers it horizontally.
            presenter.Bind(Layoutable.HorizontalAlignmentProperty, new TemplateBinding(ContentControl.HorizontalContentAlignmentProperty));
            presenter.Bind(Layoutable.VerticalAlignmentProperty, new TemplateBinding(ContentControl.VerticalContentAlignmentProperty));

            return border;
        });

        /// <summary>
        /// Bare presenter with no border or background; only the content reaches it.
        /// </summary>
        private static readonly FuncControlTemplate PlainContentTemplate = new FuncControlTemplate((parent, scope) =>
        {
            // Foreground, font and alignment are not bound here, unlike in the rounded template.
            var presenter = new ContentPresenter { Name = "PART_ContentPresenter" };
            presenter.Bind(ContentPresenter.ContentProperty, new TemplateBinding(ContentControl.ContentProperty));
            presenter.Bind(ContentPresenter.ContentTemplateProperty, new TemplateBinding(ContentControl.ContentTemplateProperty));
            return presenter;
        });

        /// <summary>
        /// Lays out the tab as a bordered DockPanel, with a narrow strip docked on the left
        /// followed by the header.
        /// </summary>
        private static readonly FuncControlTemplate TabItemTemplate = new FuncControlTemplate((parent, scope) =>
        {
            var container = new Border
            {
                Name = "Container"
            };
            scope.Register("Container", container);
            container.Bind(Border.BackgroundProperty, new TemplateBinding(TemplatedControl.BackgroundProperty));
            container.Bind(Border.BorderBrushProperty, new TemplateBinding(TemplatedControl.BorderBrushProperty));
            container.Bind(Border.BorderThicknessProperty, new TemplateBinding(TemplatedControl.BorderThicknessProperty));

            var dock = new DockPanel();
            container.Child = dock;

            var indicator = new Border();
            dock.Children.Add(indicator);
            indicator.Name = "PART_Indicator";
            scope.Register("PART_Indicator", indicator);
            indicator.Width = 4;
            indicator.Background = new ImmutableSolidColorBrush(0x40FFFFFF);
            // The strip is shown only while the tab is selected, so unselected tabs have no strip.
            indicator.Bind(Visual.IsVisibleProperty, new TemplateBinding(TabItem.IsSelectedProperty));
            DockPanel.SetDock(indicator, Dock.Left);

            // Added after the strip, the header is the DockPanel's last child, so by the panel's
            // default it fills the remaining space. Only the Header is shown here, not the tab's
            // Content.
            var header = new ContentPresenter();
            dock.Children.Add(header);
            header.Bind(ContentPresenter.ContentProperty, new TemplateBinding(HeaderedContentControl.HeaderProperty));
            header.HorizontalAlignment = HorizontalAlignment.Center;
            header.VerticalAlignment = VerticalAlignment.Center;
            header.Margin = new Thickness(6);

            return container;
        });
    }
}
