using System.Windows.Controls;
using System.Windows.Markup;

namespace Fast.Wpf;

/// <summary>
/// The chrome templates of a WPF combo box, one instance each (callers compare them by
/// reference). Named parts: Face (the rounded face border), PART_Popup, DropDownBorder (the
/// drop-down surface, whose child is the item ScrollViewer) and, in the editable template,
/// PART_EditableTextBox.
/// </summary>
public static class ChromeComboBox
{
    private static ControlTemplate? _template;
    private static ControlTemplate? _editableTemplate;

    public static ControlTemplate Template() => _template ??= Parse(
        """
        <ContentPresenter IsHitTestVisible="False" Margin="{TemplateBinding Padding}"
                          Content="{TemplateBinding SelectionBoxItem}"
                          ContentTemplate="{TemplateBinding SelectionBoxItemTemplate}"
                          ContentTemplateSelector="{TemplateBinding ItemTemplateSelector}"
                          HorizontalAlignment="{TemplateBinding HorizontalContentAlignment}"
                          VerticalAlignment="{TemplateBinding VerticalContentAlignment}"/>
        """);

    public static ControlTemplate EditableTemplate() => _editableTemplate ??= Parse(
        """
        <TextBox x:Name="PART_EditableTextBox" Margin="{TemplateBinding Padding}"
                 Background="Transparent" BorderThickness="0" Foreground="{TemplateBinding Foreground}"
                 HorizontalContentAlignment="{TemplateBinding HorizontalContentAlignment}"
                 VerticalContentAlignment="{TemplateBinding VerticalContentAlignment}"/>
        """);

    /// <summary>
    /// The face and its toggle fill the whole box (the chevron sits in the right padding); the
    /// given face content goes on top.
    /// </summary>
    private static ControlTemplate Parse(string faceContent) => (ControlTemplate)XamlReader.Parse(
        $$$"""
        <ControlTemplate xmlns="http://schemas.microsoft.com/winfx/2006/xaml/presentation"
                         xmlns:x="http://schemas.microsoft.com/winfx/2006/xaml"
                         TargetType="{x:Type ComboBox}">
          <Grid SnapsToDevicePixels="True">
            <Border x:Name="Face" Background="{TemplateBinding Background}"
                    BorderBrush="{TemplateBinding BorderBrush}" BorderThickness="{TemplateBinding BorderThickness}"/>
            <ToggleButton Focusable="False" ClickMode="Press"
                          IsChecked="{Binding IsDropDownOpen, Mode=TwoWay, RelativeSource={RelativeSource TemplatedParent}}">
              <ToggleButton.Template>
                <ControlTemplate TargetType="{x:Type ToggleButton}">
                  <Border Background="Transparent">
                    <Path HorizontalAlignment="Right" VerticalAlignment="Center" Margin="0,0,7,0"
                          Data="M 0,0 L 4,4 L 8,0 Z" Fill="{TemplateBinding Foreground}"/>
                  </Border>
                </ControlTemplate>
              </ToggleButton.Template>
            </ToggleButton>
            {{{faceContent}}}
            <Popup x:Name="PART_Popup" AllowsTransparency="True" Placement="Bottom" Focusable="False"
                   IsOpen="{Binding IsDropDownOpen, RelativeSource={RelativeSource TemplatedParent}}">
              <Border x:Name="DropDownBorder" BorderThickness="1"
                      MinWidth="{Binding ActualWidth, RelativeSource={RelativeSource TemplatedParent}}"
                      MaxHeight="{TemplateBinding MaxDropDownHeight}"
                      Background="{TemplateBinding Background}" BorderBrush="{TemplateBinding BorderBrush}">
                <ScrollViewer>
                  <ItemsPresenter KeyboardNavigation.DirectionalNavigation="Contained"/>
                </ScrollViewer>
              </Border>
            </Popup>
          </Grid>
        </ControlTemplate>
        """);
}
