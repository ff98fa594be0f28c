/*
 * Defines the whole layout of a borderless WPF main window as one XAML string, and declares the
 * state that a controller keeps around that window. The markup has a dark sidebar of navigation
 * and utility buttons, a custom top bar, a collapsed update banner, and four views stacked in one
 * grid cell; only the dashboard view starts visible. Most fields share a name and an element type
 * with an element named in the markup. Alongside them sit handles for two child processes, a tray
 * icon, two dispatcher timers, several volatile busy and state flags, and one native DWM entry
 * point.
 */
using System;
using System.Collections.Concurrent;
using System.Drawing;
using System.Drawing.Imaging;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Interop;
using System.Windows.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Wpf;

namespace WelriDex
{
    internal sealed partial class XiDesktopController
    {
        /// <summary>
        /// This is a verbatim string, so every attribute quote inside it is doubled, and a single
        /// unescaped quote would end the literal. WindowStyle None plus a WindowChrome with zero
        /// caption height removes the system title bar and keeps only a 6-pixel resize border, so
        /// no part of the window drags or double-click-maximises by itself. Keyed styles are
        /// resolved with StaticResource, which only finds resources declared earlier; that is why
        /// CardShadow is declared first. NavBtn shows its green indicator only when a button's Tag
        /// equals the string active. The four views share one grid cell and all but ViewDashboard
        /// start Collapsed, so each view's Visibility decides which one shows.
        /// </summary>
        private const string MAIN_WINDOW_XAML = @"
<Window xmlns=""http://schemas.microsoft.com/winfx/2006/xaml/presentation""
        xmlns:x=""http://schemas.microsoft.com/winfx/2006/xaml""
        Title=""小语Chat (XiaoYuChat) · 一体化智能微信客服客户端""
        Width=""1220"" Height=""760"" MinWidth=""680"" MinHeight=""500""
        WindowStartupLocation=""CenterScreen""
        WindowStyle=""None""
        ResizeMode=""CanResizeWithGrip""
        Background=""#F4F7FA""
        FontFamily=""Microsoft YaHei UI, Segoe UI""
        UseLayoutRounding=""True""
        SnapsToDevicePixels=""True""
        TextOptions.TextFormattingMode=""Display""
        TextOptions.TextRenderingMode=""ClearType"">
  <WindowChrome.WindowChrome>
    <WindowChrome CaptionHeight=""0"" ResizeBorderThickness=""6"" GlassFrameThickness=""1"" CornerRadius=""12""/>
  </WindowChrome.WindowChrome>

  <Window.Resources>
    <DropShadowEffect x:Key=""CardShadow"" BlurRadius=""18"" ShadowDepth=""4"" Direction=""270"" Color=""#0F172A"" Opacity=""0.055""/>

    <Style TargetType=""ScrollBar"">
      <Setter Property=""Width"" Value=""8""/>
      <Setter Property=""MinWidth"" Value=""8""/>
      <Setter Property=""Background"" Value=""Transparent""/>
      <Setter Property=""Template"">
        <Setter.Value>
          <ControlTemplate TargetType=""ScrollBar"">
            <Grid Background=""Transparent"" Margin=""1,2"">
              <Track x:Name=""PART_Track"" IsDirectionReversed=""True"">
                <Track.Thumb>
                  <Thumb>
                    <Thumb.Template>
                      <ControlTemplate TargetType=""Thumb"">
                        <Border x:Name=""thumbBd"" Background=""#94A3B8"" Opacity=""0.45"" CornerRadius=""4"" Margin=""1,0""/>
                        <ControlTemplate.Triggers>
                          <Trigger Property=""IsMouseOver"" Value=""True"">
                            <Setter TargetName=""thumbBd"" Property=""Opacity"" Value=""0.8""/>
                          </Trigger>
                        </ControlTemplate.Triggers>
                      </ControlTemplate>
                    </Thumb.Template>
                  </Thumb>
                </Track.Thumb>
              </Track>
            </Grid>
          </ControlTemplate>
        </Setter.Value>
      </Setter>
    </Style>

    <Style x:Key=""NavBtn"" TargetType=""Button"">
      <Setter Property=""Height"" Value=""42""/>
      <Setter Property=""Margin"" Value=""10,3,10,3""/>
      <Setter Property=""Cursor"" Value=""Hand""/>
      <Setter Property=""Background"" Value=""Transparent""/>
      <Setter Property=""Foreground"" Value=""#94A3B8""/>
      <Setter Property=""FontSize"" Value=""13.5""/>
      <Setter Property=""FontWeight"" Value=""Medium""/>
      <Setter Property=""HorizontalContentAlignment"" Value=""Stretch""/>
      <Setter Property=""Template"">
        <Setter.Value>
          <ControlTemplate TargetType=""Button"">
            <Border x:Name=""bd"" Background=""{TemplateBinding Background}"" CornerRadius=""10"">
              <Grid>
                <Border x:Name=""indicator"" Width=""3.5"" Height=""20"" CornerRadius=""2"" Background=""#10B981"" HorizontalAlignment=""Left"" VerticalAlignment=""Center"" Margin=""2,0,0,0"" Visibility=""Collapsed""/>
                <ContentPresenter Margin=""14,0,10,0"" VerticalAlignment=""Center"" HorizontalAlignment=""{TemplateBinding HorizontalContentAlignment}""/>
              </Grid>
            </Border>
            <ControlTemplate.Triggers>
              <Trigger Property=""Tag"" Value=""active"">
                <Setter TargetName=""indicator"" Property=""Visibility"" Value=""Visible""/>
              </Trigger>
              <Trigger Property=""IsMouseOver"" Value=""True"">
                <Setter TargetName=""bd"" Property=""Background"" Value=""#1E293B""/>
                <Setter Property=""Foreground"" Value=""#F8FAFC""/>
              </Trigger>
            </ControlTemplate.Triggers>
          </ControlTemplate>
        </Setter.Value>
      </Setter>
    </Style>

    <Style x:Key=""ModernComboBox"" TargetType=""ComboBox"">
      <Setter Property=""Height"" Value=""38""/>
      <Setter Property=""Background"" Value=""#F8FAFC""/>
      <Setter Property=""BorderBrush"" Value=""#CBD5E1""/>
      <Setter Property=""BorderThickness"" Value=""1""/>
      <Setter Property=""Foreground"" Value=""#0F172A""/>
      <Setter Property=""FontFamily"" Value=""Consolas, Microsoft YaHei UI""/>
      <Setter Property=""FontSize"" Value=""12.5""/>
      <Setter Property=""Template"">
        <Setter.Value>
          <ControlTemplate TargetType=""ComboBox"">
            <Grid>
              <ToggleButton x:Name=""ToggleButton"" Focusable=""False"" ClickMode=""Press"" IsChecked=""{Binding IsDropDownOpen, Mode=TwoWay, RelativeSource={RelativeSource TemplatedParent}}"" Cursor=""Hand"">
                <ToggleButton.Template>
                  <ControlTemplate TargetType=""ToggleButton"">
                    <Border x:Name=""cbBd"" Background=""#F8FAFC"" BorderBrush=""#CBD5E1"" BorderThickness=""1"" CornerRadius=""10"">
                      <Grid>
                        <Grid.ColumnDefinitions>
                          <ColumnDefinition Width=""*""/>
                          <ColumnDefinition Width=""32""/>
                        </Grid.ColumnDefinitions>
                        <Path Grid.Column=""1"" Data=""M 1,1 L 5,5 L 9,1"" Stroke=""#64748B"" StrokeThickness=""1.6"" StrokeStartLineCap=""Round"" StrokeEndLineCap=""Round"" HorizontalAlignment=""Center"" VerticalAlignment=""Center""/>
                      </Grid>
                    </Border>
                    <ControlTemplate.Triggers>
                      <Trigger Property=""IsMouseOver"" Value=""True"">
                        <Setter TargetName=""cbBd"" Property=""BorderBrush"" Value=""#10B981""/>
                        <Setter TargetName=""cbBd"" Property=""Background"" Value=""#FFFFFF""/>
                      </Trigger>
                    </ControlTemplate.Triggers>
                  </ControlTemplate>
                </ToggleButton.Template>
              </ToggleButton>
              <Border Margin=""12,0,34,0"" ClipToBounds=""True"" IsHitTestVisible=""False"">
                <ContentPresenter x:Name=""ContentSite"" Content=""{TemplateBinding SelectionBoxItem}"" ContentTemplate=""{TemplateBinding SelectionBoxItemTemplate}"" VerticalAlignment=""Center"" HorizontalAlignment=""Left""/>
              </Border>
              <Popup x:Name=""Popup"" Placement=""Bottom"" IsOpen=""{TemplateBinding IsDropDownOpen}"" AllowsTransparency=""True"" Focusable=""False"" PopupAnimation=""Slide"">
                <Border MinWidth=""{TemplateBinding ActualWidth}"" MaxHeight=""260"" Margin=""0,4,0,0"" Background=""#FFFFFF"" BorderBrush=""#CBD5E1"" BorderThickness=""1"" CornerRadius=""10"" Padding=""4"" Effect=""{StaticResource CardShadow}"">
                  <ScrollViewer VerticalScrollBarVisibility=""Auto"">
                    <StackPanel IsItemsHost=""True""/>
                  </ScrollViewer>
                </Border>
              </Popup>
            </Grid>
          </ControlTemplate>
        </Setter.Value>
      </Setter>
      <Setter Property=""ItemContainerStyle"">
        <Setter.Value>
          <Style TargetType=""ComboBoxItem"">
            <Setter Property=""Padding"" Value=""10,8""/>
            <Setter Property=""Cursor"" Value=""Hand""/>
            <Setter Property=""Template"">
              <Setter.Value>
                <ControlTemplate TargetType=""ComboBoxItem"">
                  <Border x:Name=""itemBd"" Background=""Transparent"" CornerRadius=""7"" Padding=""{TemplateBinding Padding}"">
                    <ContentPresenter/>
                  </Border>
                  <ControlTemplate.Triggers>
                    <Trigger Property=""IsHighlighted"" Value=""True"">
                      <Setter TargetName=""itemBd"" Property=""Background"" Value=""#ECFDF5""/>
                      <Setter Property=""Foreground"" Value=""#047857""/>
                    </Trigger>
                    <Trigger Property=""IsSelected"" Value=""True"">
                      <Setter TargetName=""itemBd"" Property=""Background"" Value=""#F1F5F9""/>
                      <Setter Property=""FontWeight"" Value=""SemiBold""/>
                    </Trigger>
                  </ControlTemplate.Triggers>
                </ControlTemplate>
              </Setter.Value>
            </Setter>
          </Style>
        </Setter.Value>
      </Setter>
    </Style>

    <Style x:Key=""SideMiniBtn"" TargetType=""Button"">
      <Setter Property=""Height"" Value=""34""/>
      <Setter Property=""Margin"" Value=""0,3,0,0""/>
      <Setter Property=""Padding"" Value=""10,0""/>
      <Setter Property=""Cursor"" Value=""Hand""/>
      <Setter Property=""Background"" Value=""Transparent""/>
      <Setter Property=""Foreground"" Value=""#94A3B8""/>
      <Setter Property=""FontSize"" Value=""12""/>
      <Setter Property=""HorizontalContentAlignment"" Value=""Left""/>
      <Setter Property=""Template"">
        <Setter.Value>
          <ControlTemplate TargetType=""Button"">
            <Border x:Name=""bd"" Background=""{TemplateBinding Background}"" CornerRadius=""8"" Padding=""{TemplateBinding Padding}"">
              <ContentPresenter VerticalAlignment=""Center"" HorizontalAlignment=""Left""/>
            </Border>
            <ControlTemplate.Triggers>
              <Trigger Property=""IsMouseOver"" Value=""True"">
                <Setter TargetName=""bd"" Property=""Background"" Value=""#1E293B""/>
                <Setter Property=""Foreground"" Value=""#FFFFFF""/>
              </Trigger>
            </ControlTemplate.Triggers>
          </ControlTemplate>
        </Setter.Value>
      </Setter>
    </Style>

    <Style x:Key=""WinCtrlBtn"" TargetType=""Button"">
      <Setter Property=""Width"" Value=""34""/>
      <Setter Property=""Height"" Value=""30""/>
      <Setter Property=""Margin"" Value=""3,0,0,0""/>
      <Setter Property=""Cursor"" Value=""Hand""/>
      <Setter Property=""Background"" Value=""Transparent""/>
      <Setter Property=""Foreground"" Value=""#64748B""/>
      <Setter Property=""Template"">
        <Setter.Value>
          <ControlTemplate TargetType=""Button"">
            <Border x:Name=""bd"" Background=""{TemplateBinding Background}"" CornerRadius=""8"">
              <ContentPresenter HorizontalAlignment=""Center"" VerticalAlignment=""Center""/>
            </Border>
            <ControlTemplate.Triggers>
              <Trigger Property=""IsMouseOver"" Value=""True"">
                <Setter TargetName=""bd"" Property=""Background"" Value=""#E2E8F0""/>
                <Setter Property=""Foreground"" Value=""#0F172A""/>
              </Trigger>
            </ControlTemplate.Triggers>
          </ControlTemplate>
        </Setter.Value>
      </Setter>
    </Style>

    <Style x:Key=""WinCloseBtn"" TargetType=""Button"">
      <Setter Property=""Width"" Value=""34""/>
      <Setter Property=""Height"" Value=""30""/>
      <Setter Property=""Margin"" Value=""3,0,0,0""/>
      <Setter Property=""Cursor"" Value=""Hand""/>
      <Setter Property=""Background"" Value=""Transparent""/>
      <Setter Property=""Foreground"" Value=""#64748B""/>
      <Setter Property=""Template"">
        <Setter.Value>
          <ControlTemplate TargetType=""Button"">
            <Border x:Name=""bd"" Background=""{TemplateBinding Background}"" CornerRadius=""8"">
              <ContentPresenter HorizontalAlignment=""Center"" VerticalAlignment=""Center""/>
            </Border>
            <ControlTemplate.Triggers>
              <Trigger Property=""IsMouseOver"" Value=""True"">
                <Setter TargetName=""bd"" Property=""Background"" Value=""#FEE2E2""/>
                <Setter Property=""Foreground"" Value=""#DC2626""/>
              </Trigger>
            </ControlTemplate.Triggers>
          </ControlTemplate>
        </Setter.Value>
      </Setter>
    </Style>

    <Style x:Key=""PrimaryCtaBtn"" TargetType=""Button"">
      <Setter Property=""Height"" Value=""44""/>
      <Setter Property=""Padding"" Value=""20,0""/>
      <Setter Property=""Cursor"" Value=""Hand""/>
      <Setter Property=""Foreground"" Value=""#FFFFFF""/>
      <Setter Property=""FontSize"" Value=""13.5""/>
      <Setter Property=""FontWeight"" Value=""SemiBold""/>
      <Setter Property=""Template"">
        <Setter.Value>
          <ControlTemplate TargetType=""Button"">
            <Border x:Name=""bd"" Background=""{TemplateBinding Background}"" CornerRadius=""11"" Padding=""{TemplateBinding Padding}"">
              <ContentPresenter HorizontalAlignment=""Center"" VerticalAlignment=""Center""/>
            </Border>
            <ControlTemplate.Triggers>
              <Trigger Property=""IsMouseOver"" Value=""True"">
                <Setter TargetName=""bd"" Property=""Opacity"" Value=""0.92""/>
              </Trigger>
              <Trigger Property=""IsEnabled"" Value=""False"">
                <Setter TargetName=""bd"" Property=""Opacity"" Value=""0.45""/>
              </Trigger>
            </ControlTemplate.Triggers>
          </ControlTemplate>
        </Setter.Value>
      </Setter>
    </Style>

    <Style x:Key=""OutlineBtn"" TargetType=""Button"">
      <Setter Property=""Height"" Value=""44""/>
      <Setter Property=""Padding"" Value=""16,0""/>
      <Setter Property=""Cursor"" Value=""Hand""/>
      <Setter Property=""Background"" Value=""#FFFFFF""/>
      <Setter Property=""BorderBrush"" Value=""#CBD5E1""/>
      <Setter Property=""BorderThickness"" Value=""1""/>
      <Setter Property=""Foreground"" Value=""#1E293B""/>
      <Setter Property=""FontSize"" Value=""13""/>
      <Setter Property=""FontWeight"" Value=""SemiBold""/>
      <Setter Property=""Template"">
        <Setter.Value>
          <ControlTemplate TargetType=""Button"">
            <Border x:Name=""bd"" Background=""{TemplateBinding Background}"" BorderBrush=""{TemplateBinding BorderBrush}"" BorderThickness=""{TemplateBinding BorderThickness}"" CornerRadius=""11"" Padding=""{TemplateBinding Padding}"">
              <ContentPresenter HorizontalAlignment=""Center"" VerticalAlignment=""Center""/>
            </Border>
            <ControlTemplate.Triggers>
              <Trigger Property=""IsMouseOver"" Value=""True"">
                <Setter TargetName=""bd"" Property=""Background"" Value=""#F1F5F9""/>
                <Setter TargetName=""bd"" Property=""BorderBrush"" Value=""#94A3B8""/>
              </Trigger>
              <Trigger Property=""IsEnabled"" Value=""False"">
                <Setter TargetName=""bd"" Property=""Opacity"" Value=""0.45""/>
              </Trigger>
            </ControlTemplate.Triggers>
          </ControlTemplate>
        </Setter.Value>
      </Setter>
    </Style>

    <Style x:Key=""SegmentBtn"" TargetType=""Button"">
      <Setter Property=""Height"" Value=""32""/>
      <Setter Property=""Padding"" Value=""13,0""/>
      <Setter Property=""Cursor"" Value=""Hand""/>
      <Setter Property=""FontSize"" Value=""12.5""/>
      <Setter Property=""Template"">
        <Setter.Value>
          <ControlTemplate TargetType=""Button"">
            <Border x:Name=""bd"" Background=""{TemplateBinding Background}"" CornerRadius=""8"" Padding=""{TemplateBinding Padding}"">
              <ContentPresenter HorizontalAlignment=""Center"" VerticalAlignment=""Center""/>
            </Border>
          </ControlTemplate>
        </Setter.Value>
      </Setter>
    </Style>

    <Style x:Key=""SmallChipBtn"" TargetType=""Button"">
      <Setter Property=""Height"" Value=""28""/>
      <Setter Property=""Padding"" Value=""11,0""/>
      <Setter Property=""Cursor"" Value=""Hand""/>
      <Setter Property=""FontSize"" Value=""12""/>
      <Setter Property=""FontWeight"" Value=""Medium""/>
      <Setter Property=""Template"">
        <Setter.Value>
          <ControlTemplate TargetType=""Button"">
            <Border x:Name=""bd"" Background=""{TemplateBinding Background}"" CornerRadius=""7"" Padding=""{TemplateBinding Padding}"">
              <ContentPresenter HorizontalAlignment=""Center"" VerticalAlignment=""Center""/>
            </Border>
            <ControlTemplate.Triggers>
              <Trigger Property=""IsMouseOver"" Value=""True"">
                <Setter TargetName=""bd"" Property=""Opacity"" Value=""0.88""/>
              </Trigger>
            </ControlTemplate.Triggers>
          </ControlTemplate>
        </Setter.Value>
      </Setter>
    </Style>
  </Window.Resources>

  <Border x:Name=""RootOuterBorder"" BorderBrush=""#CBD5E1"" BorderThickness=""1"" Background=""#F4F7FA"">
    <Grid>
      <Grid.ColumnDefinitions>
        <ColumnDefinition x:Name=""ColSidebar"" Width=""224""/>
        <ColumnDefinition Width=""*""/>
      </Grid.ColumnDefinitions>

      <!-- LEFT COLLAPSIBLE DARK SIDEBAR -->
      <Border Grid.Column=""0"" Background=""#0F172A"">
        <DockPanel LastChildFill=""True"">
          <StackPanel x:Name=""BrandHeader"" DockPanel.Dock=""Top"" Margin=""20,22,18,18"" Orientation=""Horizontal"">
            <Border Width=""40"" Height=""40"" CornerRadius=""11"">
              <Border.Background>
                <LinearGradientBrush StartPoint=""0,0"" EndPoint=""1,1"">
                  <GradientStop Color=""#10B981"" Offset=""0""/>
                  <GradientStop Color=""#047857"" Offset=""1""/>
                </LinearGradientBrush>
              </Border.Background>
              <TextBlock Text=""XY"" Foreground=""#FFFFFF"" FontWeight=""Bold"" FontSize=""15"" HorizontalAlignment=""Center"" VerticalAlignment=""Center""/>
            </Border>
            <StackPanel x:Name=""BrandTextPanel"" Margin=""12,1,0,0"" VerticalAlignment=""Center"">
              <StackPanel Orientation=""Horizontal"">
                <TextBlock Text=""小语Chat"" Foreground=""#FFFFFF"" FontSize=""15.5"" FontWeight=""Bold""/>
                <Border Background=""#1E293B"" CornerRadius=""5"" Padding=""5,1"" Margin=""7,0,0,0"" VerticalAlignment=""Center"">
                  <TextBlock Text=""PRO"" Foreground=""#34D399"" FontSize=""9.5"" FontWeight=""Bold""/>
                </Border>
              </StackPanel>
              <TextBlock x:Name=""TxtBrandVersion"" Text=""XiaoYuChat v1.4.0"" Foreground=""#64748B"" FontSize=""11"" Margin=""0,2,0,0""/>
            </StackPanel>
          </StackPanel>

          <StackPanel DockPanel.Dock=""Bottom"" Margin=""10,0,10,14"">
            <Border x:Name=""SideStatusCard"" Background=""#172033"" BorderBrush=""#1E293B"" BorderThickness=""1"" CornerRadius=""11"" Padding=""12,10"" Margin=""0,0,0,8"">
              <StackPanel Orientation=""Horizontal"" HorizontalAlignment=""Center"" VerticalAlignment=""Center"">
                <Border x:Name=""SideStatusDot"" Width=""9"" Height=""9"" CornerRadius=""5"" Background=""#64748B"" VerticalAlignment=""Center""/>
                <TextBlock x:Name=""TxtSideStatus"" Text=""服务待机中"" Foreground=""#E2E8F0"" FontSize=""12"" FontWeight=""Medium"" Margin=""9,0,0,0"" VerticalAlignment=""Center""/>
              </StackPanel>
            </Border>

            <Button x:Name=""BtnSideUpdate"" Style=""{StaticResource SideMiniBtn}"" ToolTip=""检查小语Chat 新版本（官方签名无损更新）"">
              <StackPanel Orientation=""Horizontal"">
                <Path Data=""M 8,2 L 8,10 M 4.5,6.5 L 8,10 L 11.5,6.5 M 3,13 L 13,13"" Stroke=""#34D399"" StrokeThickness=""1.5"" Width=""16"" Height=""16"" Stretch=""Uniform""/>
                <TextBlock x:Name=""TxtSideUpdate"" Text=""检查软件更新"" Margin=""9,0,0,0""/>
                <Border x:Name=""UpdateAlertDot"" Width=""7"" Height=""7"" CornerRadius=""4"" Background=""#10B981"" VerticalAlignment=""Center"" Margin=""8,0,0,0"" Visibility=""Collapsed""/>
              </StackPanel>
            </Button>
            <Button x:Name=""BtnSideDocs"" Style=""{StaticResource SideMiniBtn}"" ToolTip=""打开导入资料夹"">
              <StackPanel Orientation=""Horizontal"">
                <Path Data=""M 2,4 L 6,4 L 7.5,6 L 14,6 L 14,13 L 2,13 Z"" Stroke=""#94A3B8"" StrokeThickness=""1.5"" Width=""16"" Height=""16"" Stretch=""Uniform""/>
                <TextBlock x:Name=""TxtSideDocs"" Text=""打开导入资料夹"" Margin=""9,0,0,0""/>
              </StackPanel>
            </Button>
            <Button x:Name=""BtnSideTray"" Style=""{StaticResource SideMiniBtn}"" ToolTip=""最小化到托盘挂机"">
              <StackPanel Orientation=""Horizontal"">
                <Path Data=""M 3,11 L 8,14 L 13,11 M 8,2 L 8,13"" Stroke=""#94A3B8"" StrokeThickness=""1.5"" Width=""16"" Height=""16"" Stretch=""Uniform""/>
                <TextBlock x:Name=""TxtSideTray"" Text=""最小化到托盘挂机"" Margin=""9,0,0,0""/>
              </StackPanel>
            </Button>
            <Button x:Name=""BtnSideExit"" Style=""{StaticResource SideMiniBtn}"" Foreground=""#F87171"" ToolTip=""退出程序并停止服务"">
              <StackPanel Orientation=""Horizontal"">
                <Path Data=""M 6,3 L 3,3 L 3,13 L 6,13 M 10,5 L 13,8 L 10,11 M 6,8 L 13,8"" Stroke=""#F87171"" StrokeThickness=""1.5"" Width=""16"" Height=""16"" Stretch=""Uniform""/>
                <TextBlock x:Name=""TxtSideExit"" Text=""退出程序并停止服务"" Margin=""9,0,0,0""/>
              </StackPanel>
            </Button>
          </StackPanel>

          <StackPanel Margin=""0,4,0,0"">
            <TextBlock x:Name=""NavSectionTitle"" Text=""工作区导航"" Foreground=""#475569"" FontSize=""11"" FontWeight=""SemiBold"" Margin=""24,6,0,8""/>
            <Button x:Name=""NavDashboard"" Style=""{StaticResource NavBtn}"" ToolTip=""总控台（服务启停与总览）"">
              <StackPanel Orientation=""Horizontal"">
                <Path Data=""M 9,1 L 3,9 L 8,9 L 7,15 L 13,7 L 8,7 Z"" Stroke=""{Binding Foreground, RelativeSource={RelativeSource AncestorType=Button}}"" StrokeThickness=""1.6"" StrokeLineJoin=""Round"" Width=""16"" Height=""16"" Stretch=""Uniform""/>
                <TextBlock x:Name=""NavTextDashboard"" Text=""总控台"" Margin=""10,0,0,0""/>
              </StackPanel>
            </Button>
            <Button x:Name=""NavWorkbench"" Style=""{StaticResource NavBtn}"" ToolTip=""运营工作台与模型配置（算力/知识库/客服试聊/策略）"">
              <Grid>
                <StackPanel Orientation=""Horizontal"" HorizontalAlignment=""Left"">
                  <Path Data=""M 2,2.5 L 7,2.5 L 7,7.5 L 2,7.5 Z M 9,2.5 L 14,2.5 L 14,7.5 L 9,7.5 Z M 2,9.5 L 7,9.5 L 7,14.5 L 2,14.5 Z M 9,9.5 L 14,9.5 L 14,14.5 L 9,14.5 Z"" Stroke=""{Binding Foreground, RelativeSource={RelativeSource AncestorType=Button}}"" StrokeThickness=""1.5"" StrokeLineJoin=""Round"" Width=""16"" Height=""16"" Stretch=""Uniform""/>
                  <TextBlock x:Name=""NavTextWorkbench"" Text=""模型与运营台"" Margin=""10,0,0,0""/>
                </StackPanel>
                <Border x:Name=""WbOnlineDot"" Width=""7"" Height=""7"" CornerRadius=""4"" Background=""#10B981"" HorizontalAlignment=""Right"" VerticalAlignment=""Center"" Visibility=""Collapsed""/>
              </Grid>
            </Button>
            <Button x:Name=""NavEnv"" Style=""{StaticResource NavBtn}"" ToolTip=""环境与本地模型库"">
              <Grid>
                <StackPanel Orientation=""Horizontal"" HorizontalAlignment=""Left"">
                  <Path Data=""M 8,2 L 14,5.5 L 8,9 L 2,5.5 Z M 2,9 L 8,12.5 L 14,9"" Stroke=""{Binding Foreground, RelativeSource={RelativeSource AncestorType=Button}}"" StrokeThickness=""1.6"" StrokeLineJoin=""Round"" Width=""16"" Height=""16"" Stretch=""Uniform""/>
                  <TextBlock x:Name=""NavTextEnv"" Text=""环境与模型库"" Margin=""10,0,0,0""/>
                </StackPanel>
                <Border x:Name=""EnvAlertDot"" Width=""7"" Height=""7"" CornerRadius=""4"" Background=""#F59E0B"" HorizontalAlignment=""Right"" VerticalAlignment=""Center"" Visibility=""Collapsed""/>
              </Grid>
            </Button>
            <Button x:Name=""NavLogs"" Style=""{StaticResource NavBtn}"" ToolTip=""运行日志"">
              <StackPanel Orientation=""Horizontal"">
                <Path Data=""M 2,3 L 14,3 L 14,13 L 2,13 Z M 5,6.5 L 7.5,8.5 L 5,10.5 M 8.5,10.5 L 11.5,10.5"" Stroke=""{Binding Foreground, RelativeSource={RelativeSource AncestorType=Button}}"" StrokeThickness=""1.6"" StrokeLineJoin=""Round"" Width=""16"" Height=""16"" Stretch=""Uniform""/>
                <TextBlock x:Name=""NavTextLogs"" Text=""运行日志"" Margin=""10,0,0,0""/>
              </StackPanel>
            </Button>
          </StackPanel>
        </DockPanel>
      </Border>

      <!-- RIGHT MAIN WORKSPACE -->
      <DockPanel Grid.Column=""1"" LastChildFill=""True"">
        <!-- Custom Frameless Top Bar -->
        <Border x:Name=""TopDragBar"" DockPanel.Dock=""Top"" Height=""56"" Background=""#FFFFFF"" BorderBrush=""#E2E8F0"" BorderThickness=""0,0,0,1"" Padding=""22,0,14,0"">
          <Grid>
            <Grid.ColumnDefinitions>
              <ColumnDefinition Width=""*""/>
              <ColumnDefinition Width=""Auto""/>
            </Grid.ColumnDefinitions>

            <StackPanel Grid.Column=""0"" VerticalAlignment=""Center"" Margin=""0,0,12,0"">
              <TextBlock x:Name=""TxtHeaderTitle"" Text=""总控台"" FontSize=""16"" FontWeight=""Bold"" Foreground=""#0F172A"" TextTrimming=""CharacterEllipsis""/>
              <TextBlock x:Name=""TxtHeaderSub"" Text=""一键启停本地引擎、切换微信连接模式与实时动态总览"" FontSize=""11.5"" Foreground=""#64748B"" Margin=""0,1,0,0"" TextTrimming=""CharacterEllipsis""/>
            </StackPanel>

            <StackPanel Grid.Column=""1"" Orientation=""Horizontal"" VerticalAlignment=""Center"">
              <StackPanel x:Name=""WorkbenchTopActions"" Orientation=""Horizontal"" Visibility=""Collapsed"" Margin=""0,0,10,0"">
                <Button x:Name=""BtnWbReload"" Style=""{StaticResource SmallChipBtn}"" Background=""#F1F5F9"" Foreground=""#334155"" Content=""刷新视图"" Margin=""0,0,6,0""/>
                <Button x:Name=""BtnWbPopout"" Style=""{StaticResource SmallChipBtn}"" Background=""#F1F5F9"" Foreground=""#334155"" Content=""外部窗口"" ToolTip=""在外部独立窗口打开""/>
              </StackPanel>

              <Button x:Name=""BtnWinTray"" Style=""{StaticResource WinCtrlBtn}"" ToolTip=""最小化到右下角托盘"">
                <Path Data=""M 3,10 L 8,13.5 L 13,10 M 8,2.5 L 8,12.5"" Stroke=""{Binding Foreground, RelativeSource={RelativeSource AncestorType=Button}}"" StrokeThickness=""1.6"" Width=""13"" Height=""13"" Stretch=""Uniform""/>
              </Button>
              <Button x:Name=""BtnWinMin"" Style=""{StaticResource WinCtrlBtn}"" ToolTip=""最小化"">
                <Path Data=""M 3,8 L 13,8"" Stroke=""{Binding Foreground, RelativeSource={RelativeSource AncestorType=Button}}"" StrokeThickness=""1.6"" Width=""13"" Height=""13"" Stretch=""Uniform""/>
              </Button>
              <Button x:Name=""BtnWinMax"" Style=""{StaticResource WinCtrlBtn}"" ToolTip=""最大化"">
                <Path x:Name=""IcoWinMax"" Data=""M 3,3 L 12,3 L 12,12 L 3,12 Z"" Stroke=""{Binding Foreground, RelativeSource={RelativeSource AncestorType=Button}}"" StrokeThickness=""1.5"" Width=""12"" Height=""12"" Stretch=""Uniform""/>
              </Button>
              <Button x:Name=""BtnWinClose"" Style=""{StaticResource WinCloseBtn}"" ToolTip=""关闭 / 托盘驻留"">
                <Path Data=""M 3.5,3.5 L 12.5,12.5 M 12.5,3.5 L 3.5,12.5"" Stroke=""{Binding Foreground, RelativeSource={RelativeSource AncestorType=Button}}"" StrokeThickness=""1.6"" Width=""12"" Height=""12"" Stretch=""Uniform""/>
              </Button>
            </StackPanel>
          </Grid>
        </Border>

        <!-- IN-APP AUTO-UPDATE BANNER (ANTIGRAVITY-STYLE NON-INTRUSIVE BAR) -->
        <Border x:Name=""UpdateBanner"" DockPanel.Dock=""Top"" Background=""#ECFDF5"" BorderBrush=""#A7F3D0"" BorderThickness=""0,0,0,1"" Padding=""22,9,16,9"" Visibility=""Collapsed"">
          <Grid>
            <Grid.ColumnDefinitions>
              <ColumnDefinition Width=""*""/>
              <ColumnDefinition Width=""Auto""/>
            </Grid.ColumnDefinitions>
            <StackPanel Grid.Column=""0"" VerticalAlignment=""Center"" Margin=""0,0,14,0"">
              <StackPanel Orientation=""Horizontal"">
                <Border Width=""8"" Height=""8"" CornerRadius=""4"" Background=""#10B981"" VerticalAlignment=""Center"" Margin=""0,0,8,0""/>
                <TextBlock x:Name=""TxtUpdateBannerTitle"" Text=""发现新版本"" FontSize=""13"" FontWeight=""Bold"" Foreground=""#065F46""/>
              </StackPanel>
              <TextBlock x:Name=""TxtUpdateBannerSub"" Text="""" FontSize=""11.5"" Foreground=""#047857"" Margin=""16,2,0,0"" TextTrimming=""CharacterEllipsis""/>
              <ProgressBar x:Name=""UpdateBannerProgress"" Height=""4"" Minimum=""0"" Maximum=""100"" Value=""0"" Foreground=""#059669"" Background=""#D1FAE5"" BorderThickness=""0"" Margin=""16,6,0,0"" Visibility=""Collapsed""/>
            </StackPanel>
            <StackPanel Grid.Column=""1"" Orientation=""Horizontal"" VerticalAlignment=""Center"">
              <Button x:Name=""BtnUpdateDetails"" Style=""{StaticResource SmallChipBtn}"" Background=""#FFFFFF"" Foreground=""#065F46"" Content=""更新内容"" Margin=""0,0,8,0""/>
              <Button x:Name=""BtnUpdateAction"" Style=""{StaticResource SmallChipBtn}"" Background=""#059669"" Foreground=""#FFFFFF"" Content=""一键下载更新"" Margin=""0,0,6,0""/>
              <Button x:Name=""BtnUpdateDismiss"" Style=""{StaticResource WinCtrlBtn}"" Width=""26"" Height=""26"" ToolTip=""暂时收起"">
                <Path Data=""M 3.5,3.5 L 11.5,11.5 M 11.5,3.5 L 3.5,11.5"" Stroke=""#047857"" StrokeThickness=""1.5"" Width=""10"" Height=""10"" Stretch=""Uniform""/>
              </Button>
            </StackPanel>
          </Grid>
        </Border>

        <!-- VIEW CONTAINER -->
        <Grid x:Name=""WorkspaceContainer"" Margin=""24,20,24,20"">
          <!-- VIEW 1: DASHBOARD -->
          <ScrollViewer x:Name=""ViewDashboard"" VerticalScrollBarVisibility=""Auto"" HorizontalScrollBarVisibility=""Disabled"">
            <StackPanel Margin=""0,0,2,0"">
              <UniformGrid x:Name=""KpiGrid"" Columns=""3"" Margin=""0,0,0,16"">
                <Border x:Name=""KpiCard1"" Margin=""0,0,10,0"" Background=""#FFFFFF"" BorderBrush=""#E2E8F0"" BorderThickness=""1"" CornerRadius=""14"" Padding=""16,14"" Effect=""{StaticResource CardShadow}"">
                  <StackPanel>
                    <Grid Margin=""0,0,0,8"">
                      <Grid.ColumnDefinitions>
                        <ColumnDefinition Width=""*""/>
                        <ColumnDefinition Width=""Auto""/>
                      </Grid.ColumnDefinitions>
                      <TextBlock Grid.Column=""0"" Text=""核心引擎状态"" FontSize=""12"" FontWeight=""SemiBold"" Foreground=""#64748B"" VerticalAlignment=""Center"" TextTrimming=""CharacterEllipsis""/>
                      <Border x:Name=""KpiServicePill"" Grid.Column=""1"" CornerRadius=""99"" Padding=""8,3"" Margin=""6,0,0,0"" Background=""#F1F5F9"">
                        <TextBlock x:Name=""KpiServicePillText"" Text=""未启动"" FontSize=""11"" FontWeight=""SemiBold"" Foreground=""#475569""/>
                      </Border>
                    </Grid>
                    <TextBlock x:Name=""KpiServiceVal"" Text=""待机未启动"" FontSize=""18"" FontWeight=""Bold"" Foreground=""#0F172A"" TextTrimming=""CharacterEllipsis""/>
                    <TextBlock x:Name=""KpiServiceSub"" Text=""点击下方启动一键拉起"" FontSize=""11.5"" Foreground=""#64748B"" Margin=""0,4,0,0"" TextTrimming=""CharacterEllipsis""/>
                  </StackPanel>
                </Border>

                <Border x:Name=""KpiCard2"" Margin=""5,0,5,0"" Background=""#FFFFFF"" BorderBrush=""#E2E8F0"" BorderThickness=""1"" CornerRadius=""14"" Padding=""16,14"" Effect=""{StaticResource CardShadow}"">
                  <StackPanel>
                    <Grid Margin=""0,0,0,8"">
                      <Grid.ColumnDefinitions>
                        <ColumnDefinition Width=""*""/>
                        <ColumnDefinition Width=""Auto""/>
                      </Grid.ColumnDefinitions>
                      <TextBlock Grid.Column=""0"" Text=""桌面微信进程"" FontSize=""12"" FontWeight=""SemiBold"" Foreground=""#64748B"" VerticalAlignment=""Center"" TextTrimming=""CharacterEllipsis""/>
                      <Border x:Name=""KpiWechatPill"" Grid.Column=""1"" CornerRadius=""99"" Padding=""8,3"" Margin=""6,0,0,0"" Background=""#FEF3C7"">
                        <TextBlock x:Name=""KpiWechatPillText"" Text=""检测中"" FontSize=""11"" FontWeight=""SemiBold"" Foreground=""#B45309""/>
                      </Border>
                    </Grid>
                    <TextBlock x:Name=""KpiWechatVal"" Text=""检测中..."" FontSize=""18"" FontWeight=""Bold"" Foreground=""#0F172A"" TextTrimming=""CharacterEllipsis""/>
                    <TextBlock x:Name=""KpiWechatSub"" Text=""WeChat / Weixin 实时监测"" FontSize=""11.5"" Foreground=""#64748B"" Margin=""0,4,0,0"" TextTrimming=""CharacterEllipsis""/>
                  </StackPanel>
                </Border>

                <Border x:Name=""KpiCard3"" Margin=""10,0,0,0"" Background=""#FFFFFF"" BorderBrush=""#E2E8F0"" BorderThickness=""1"" CornerRadius=""14"" Padding=""16,14"" Effect=""{StaticResource CardShadow}"">
                  <StackPanel>
                    <Grid Margin=""0,0,0,8"">
                      <Grid.ColumnDefinitions>
                        <ColumnDefinition Width=""*""/>
                        <ColumnDefinition Width=""Auto""/>
                      </Grid.ColumnDefinitions>
                      <TextBlock Grid.Column=""0"" Text=""模型与向量库"" FontSize=""12"" FontWeight=""SemiBold"" Foreground=""#64748B"" VerticalAlignment=""Center"" TextTrimming=""CharacterEllipsis""/>
                      <Border x:Name=""KpiModelPill"" Grid.Column=""1"" CornerRadius=""99"" Padding=""8,3"" Margin=""6,0,0,0"" Background=""#FFEDD5"">
                        <TextBlock x:Name=""KpiModelPillText"" Text=""检查中"" FontSize=""11"" FontWeight=""SemiBold"" Foreground=""#C2410C""/>
                      </Border>
                    </Grid>
                    <TextBlock x:Name=""KpiModelVal"" Text=""检查中..."" FontSize=""18"" FontWeight=""Bold"" Foreground=""#0F172A"" TextTrimming=""CharacterEllipsis""/>
                    <TextBlock x:Name=""KpiModelSub"" Text=""SQLite · Qdrant · 三大离线模型"" FontSize=""11.5"" Foreground=""#64748B"" Margin=""0,4,0,0"" TextTrimming=""CharacterEllipsis""/>
                  </StackPanel>
                </Border>
              </UniformGrid>

              <Border Background=""#FFFFFF"" BorderBrush=""#E2E8F0"" BorderThickness=""1"" CornerRadius=""16"" Padding=""20,18"" Margin=""0,0,0,16"" Effect=""{StaticResource CardShadow}"">
                <StackPanel>
                  <Grid x:Name=""HeroTopGrid"" Margin=""0,0,0,14"">
                    <Grid.ColumnDefinitions>
                      <ColumnDefinition Width=""*""/>
                      <ColumnDefinition Width=""Auto""/>
                    </Grid.ColumnDefinitions>
                    <Grid.RowDefinitions>
                      <RowDefinition Height=""Auto""/>
                      <RowDefinition Height=""Auto""/>
                    </Grid.RowDefinitions>

                    <StackPanel Grid.Row=""0"" Grid.Column=""0"" VerticalAlignment=""Center"">
                      <TextBlock Text=""快捷启动与连接模式"" FontSize=""15"" FontWeight=""Bold"" Foreground=""#0F172A""/>
                      <TextBlock Text=""启动后自动在客户端内部打开「模型与运营工作台」（无需跳出外部浏览器）"" FontSize=""12"" Foreground=""#64748B"" Margin=""0,3,0,0"" TextWrapping=""Wrap""/>
                    </StackPanel>

                    <StackPanel x:Name=""HeroControlsPanel"" Grid.Row=""0"" Grid.Column=""1"" Orientation=""Horizontal"" HorizontalAlignment=""Right"" VerticalAlignment=""Center"" Margin=""14,0,0,0"">
                      <Border Background=""#F1F5F9"" CornerRadius=""10"" Padding=""3"" Margin=""0,0,10,0"">
                        <StackPanel Orientation=""Horizontal"">
                          <Button x:Name=""BtnModeWxauto"" Style=""{StaticResource SegmentBtn}"" Content=""连接真实微信""/>
                          <Button x:Name=""BtnModeMock"" Style=""{StaticResource SegmentBtn}"" Content=""沙盒调试模式""/>
                        </StackPanel>
                      </Border>

                      <Border Background=""#F8FAFC"" BorderBrush=""#E2E8F0"" BorderThickness=""1"" CornerRadius=""10"" Padding=""10,0"" Height=""38"">
                        <StackPanel Orientation=""Horizontal"" VerticalAlignment=""Center"">
                          <TextBlock Text=""端口"" FontSize=""12"" Foreground=""#64748B"" VerticalAlignment=""Center"" Margin=""0,0,6,0""/>
                          <TextBox x:Name=""TxtPort"" Text=""8000"" Width=""46"" BorderThickness=""0"" Background=""Transparent"" FontFamily=""Consolas"" FontSize=""13"" FontWeight=""SemiBold"" Foreground=""#0F172A"" VerticalContentAlignment=""Center""/>
                        </StackPanel>
                      </Border>
                    </StackPanel>
                  </Grid>

                  <Border Height=""1"" Background=""#F1F5F9"" Margin=""0,0,0,16""/>

                  <WrapPanel Orientation=""Horizontal"">
                    <Button x:Name=""BtnToggleStart"" Style=""{StaticResource PrimaryCtaBtn}"" Margin=""0,0,10,8"">
                      <Button.Background>
                        <LinearGradientBrush StartPoint=""0,0"" EndPoint=""1,1"">
                          <GradientStop Color=""#10B981"" Offset=""0""/>
                          <GradientStop Color=""#059669"" Offset=""1""/>
                        </LinearGradientBrush>
                      </Button.Background>
                      <StackPanel Orientation=""Horizontal"">
                        <Path x:Name=""IcoToggleStart"" Data=""M 4,2.5 L 13.5,8 L 4,13.5 Z"" Fill=""#FFFFFF"" Width=""14"" Height=""14"" Stretch=""Uniform"" Margin=""0,0,9,0""/>
                        <TextBlock x:Name=""TxtToggleStartLabel"" Text=""启动 XiaoYuChat 服务""/>
                      </StackPanel>
                    </Button>

                    <Button x:Name=""BtnOpenUi"" Style=""{StaticResource PrimaryCtaBtn}"" Margin=""0,0,10,8"" IsEnabled=""False"">
                      <Button.Background>
                        <LinearGradientBrush StartPoint=""0,0"" EndPoint=""1,1"">
                          <GradientStop Color=""#3B82F6"" Offset=""0""/>
                          <GradientStop Color=""#2563EB"" Offset=""1""/>
                        </LinearGradientBrush>
                      </Button.Background>
                      <StackPanel Orientation=""Horizontal"">
                        <Path Data=""M 2,2.5 L 7,2.5 L 7,7.5 L 2,7.5 Z M 9,2.5 L 14,2.5 L 14,7.5 L 9,7.5 Z M 2,9.5 L 7,9.5 L 7,14.5 L 2,14.5 Z M 9,9.5 L 14,9.5 L 14,14.5 L 9,14.5 Z"" Stroke=""#FFFFFF"" StrokeThickness=""1.5"" Width=""15"" Height=""15"" Stretch=""Uniform"" Margin=""0,0,9,0""/>
                        <TextBlock Text=""进入模型与运营工作台""/>
                      </StackPanel>
                    </Button>

                    <Button x:Name=""BtnQuickInit"" Style=""{StaticResource OutlineBtn}"" Margin=""0,0,0,8"" Background=""#ECFDF5"" BorderBrush=""#A7F3D0"" Foreground=""#047857"">
                      <StackPanel Orientation=""Horizontal"">
                        <Path Data=""M 8,2 L 8,10 M 4.5,7 L 8,10.5 L 11.5,7 M 2.5,13 L 13.5,13"" Stroke=""#047857"" StrokeThickness=""1.7"" StrokeEndLineCap=""Round"" Width=""15"" Height=""15"" Stretch=""Uniform"" Margin=""0,0,8,0""/>
                        <TextBlock Text=""一键初始化环境与模型""/>
                      </StackPanel>
                    </Button>
                  </WrapPanel>

                  <ProgressBar x:Name=""DashProgress"" Height=""4"" IsIndeterminate=""True"" Foreground=""#10B981"" Background=""#E2E8F0"" BorderThickness=""0"" Margin=""0,10,0,0"" Visibility=""Collapsed""/>
                  <TextBlock x:Name=""TxtBusyBanner"" Text="""" FontSize=""12"" Foreground=""#047857"" TextWrapping=""Wrap"" Margin=""0,8,0,0"" Visibility=""Collapsed""/>
                </StackPanel>
              </Border>

              <Border x:Name=""MiniLogCard"" MinHeight=""170"" Background=""#0F172A"" CornerRadius=""15"" Padding=""16,12"" Effect=""{StaticResource CardShadow}"">
                <DockPanel>
                  <Grid DockPanel.Dock=""Top"" Margin=""0,0,0,8"">
                    <Grid.ColumnDefinitions>
                      <ColumnDefinition Width=""*""/>
                      <ColumnDefinition Width=""Auto""/>
                    </Grid.ColumnDefinitions>
                    <StackPanel Grid.Column=""0"" Orientation=""Horizontal"" VerticalAlignment=""Center"">
                      <Border Width=""8"" Height=""8"" CornerRadius=""4"" Background=""#10B981"" Margin=""0,0,8,0""/>
                      <TextBlock Text=""实时动态与运行日志"" Foreground=""#E2E8F0"" FontSize=""12.5"" FontWeight=""SemiBold""/>
                    </StackPanel>
                    <Button x:Name=""BtnJumpLogs"" Grid.Column=""1"" Style=""{StaticResource SmallChipBtn}"" Background=""#1E293B"" Foreground=""#94A3B8"" Content=""展开完整日志 →""/>
                  </Grid>
                  <RichTextBox x:Name=""RtbMiniLog"" IsReadOnly=""True"" Background=""Transparent"" BorderThickness=""0"" Foreground=""#CBD5E1"" FontFamily=""Consolas, Microsoft YaHei UI"" FontSize=""12.5"" VerticalScrollBarVisibility=""Auto""/>
                </DockPanel>
              </Border>
            </StackPanel>
          </ScrollViewer>

          <!-- VIEW 2: ALL-IN-ONE EMBEDDED WEBVIEW2 WORKBENCH (MODELS / KB / CHAT / POLICIES / LICENSE) -->
          <Grid x:Name=""ViewWorkbench"" Visibility=""Collapsed"" Background=""#F4F7FA"">
            <Grid x:Name=""WbHostContainer""/>

            <Border x:Name=""WbEmptyOverlay"" Background=""#F4F7FA"" Padding=""28"">
              <Border MaxWidth=""520"" VerticalAlignment=""Center"" HorizontalAlignment=""Center"" Background=""#FFFFFF"" BorderBrush=""#E2E8F0"" BorderThickness=""1"" CornerRadius=""18"" Padding=""34,32"" Effect=""{StaticResource CardShadow}"">
                <StackPanel HorizontalAlignment=""Center"">
                  <Border Width=""54"" Height=""54"" CornerRadius=""15"" Margin=""0,0,0,18"" HorizontalAlignment=""Center"">
                    <Border.Background>
                      <LinearGradientBrush StartPoint=""0,0"" EndPoint=""1,1"">
                        <GradientStop Color=""#10B981"" Offset=""0""/>
                        <GradientStop Color=""#047857"" Offset=""1""/>
                      </LinearGradientBrush>
                    </Border.Background>
                    <TextBlock Text=""XY"" Foreground=""#FFFFFF"" FontWeight=""Bold"" FontSize=""19"" HorizontalAlignment=""Center"" VerticalAlignment=""Center""/>
                  </Border>
                  <TextBlock x:Name=""WbEmptyTitle"" Text=""启动 XiaoYuChat 服务即可在此配置模型与知识库"" FontSize=""18"" FontWeight=""Bold"" Foreground=""#0F172A"" TextAlignment=""Center"" TextWrapping=""Wrap""/>
                  <TextBlock x:Name=""WbEmptyDesc"" Text=""包括：DeepSeek / 硅基流动 / 通义千问等算力 API Key 配置、知识库拖拽上传、客服试聊、会话接管与微信白名单设置。"" FontSize=""13"" Foreground=""#64748B"" TextAlignment=""Center"" TextWrapping=""Wrap"" LineHeight=""21"" Margin=""0,10,0,22""/>

                  <Button x:Name=""BtnWbStartNow"" Style=""{StaticResource PrimaryCtaBtn}"" HorizontalAlignment=""Center"" Padding=""28,0"">
                    <Button.Background>
                      <LinearGradientBrush StartPoint=""0,0"" EndPoint=""1,1"">
                        <GradientStop Color=""#10B981"" Offset=""0""/>
                        <GradientStop Color=""#059669"" Offset=""1""/>
                      </LinearGradientBrush>
                    </Button.Background>
                    <StackPanel Orientation=""Horizontal"">
                      <Path Data=""M 4,2.5 L 13.5,8 L 4,13.5 Z"" Fill=""#FFFFFF"" Width=""14"" Height=""14"" Stretch=""Uniform"" Margin=""0,0,9,0""/>
                      <TextBlock Text=""立即启动服务并进入工作台""/>
                    </StackPanel>
                  </Button>

                  <Button x:Name=""BtnWbExternalFallback"" Style=""{StaticResource OutlineBtn}"" HorizontalAlignment=""Center"" Margin=""0,10,0,0"" Visibility=""Collapsed"" Content=""在外部独立窗口打开工作台""/>
                </StackPanel>
              </Border>
            </Border>
          </Grid>

          <!-- VIEW 3: ENVIRONMENT & MODELS -->
          <ScrollViewer x:Name=""ViewEnv"" Visibility=""Collapsed"" VerticalScrollBarVisibility=""Auto"" HorizontalScrollBarVisibility=""Disabled"">
            <StackPanel Margin=""0,0,2,0"">
              <Border Background=""#FFFFFF"" BorderBrush=""#A7F3D0"" BorderThickness=""1"" CornerRadius=""15"" Padding=""20,16"" Margin=""0,0,0,14"" Effect=""{StaticResource CardShadow}"">
                <Grid>
                  <Grid.ColumnDefinitions>
                    <ColumnDefinition Width=""*""/>
                    <ColumnDefinition Width=""Auto""/>
                  </Grid.ColumnDefinitions>
                  <StackPanel Grid.Column=""0"" VerticalAlignment=""Center"" Margin=""0,0,12,0"">
                    <StackPanel Orientation=""Horizontal"">
                      <TextBlock Text=""小语Chat 商业授权（付费激活后自动解锁 wxautox4 领取与激活）"" FontSize=""14.5"" FontWeight=""Bold"" Foreground=""#0F172A""/>
                    </StackPanel>
                    <TextBlock x:Name=""TxtLicenseSummary"" Text=""正在检测本机授权状态..."" FontSize=""12"" Foreground=""#475569"" TextWrapping=""Wrap"" Margin=""0,4,0,0""/>
                  </StackPanel>
                  <StackPanel Grid.Column=""1"" Orientation=""Horizontal"" VerticalAlignment=""Center"">
                    <Button x:Name=""BtnCopyMachineCode"" Style=""{StaticResource OutlineBtn}"" Height=""36"" Padding=""12,0"" FontSize=""12"" Content=""复制机器码"" Margin=""0,0,8,0""/>
                    <Button x:Name=""BtnActivateLicense"" Style=""{StaticResource PrimaryCtaBtn}"" Height=""36"" Padding=""14,0"" FontSize=""12.5"" Content=""激活 / 续期授权"">
                      <Button.Background>
                        <LinearGradientBrush StartPoint=""0,0"" EndPoint=""1,1"">
                          <GradientStop Color=""#10B981"" Offset=""0""/>
                          <GradientStop Color=""#059669"" Offset=""1""/>
                        </LinearGradientBrush>
                      </Button.Background>
                    </Button>
                  </StackPanel>
                </Grid>
              </Border>

              <Border Background=""#FFFFFF"" BorderBrush=""#E2E8F0"" BorderThickness=""1"" CornerRadius=""15"" Padding=""20,18"" Margin=""0,0,0,16"" Effect=""{StaticResource CardShadow}"">
                <StackPanel>
                  <TextBlock Text=""Python 3.12 与 wxautox4 运行环境"" FontSize=""15"" FontWeight=""Bold"" Foreground=""#0F172A""/>
                  <TextBlock Text=""如本机未装 Python，点击下方「立即执行一键初始化」会自动下载内置 Python 3.12、安装并激活 wxautox4"" FontSize=""12"" Foreground=""#64748B"" TextWrapping=""Wrap"" Margin=""0,3,0,14""/>
                  <Grid x:Name=""PySelectGrid"">
                    <Grid.ColumnDefinitions>
                      <ColumnDefinition Width=""*""/>
                      <ColumnDefinition Width=""Auto""/>
                    </Grid.ColumnDefinitions>
                    <Grid.RowDefinitions>
                      <RowDefinition Height=""Auto""/>
                      <RowDefinition Height=""Auto""/>
                    </Grid.RowDefinitions>
                    <ComboBox x:Name=""CmbPython"" Grid.Row=""0"" Grid.Column=""0"" Style=""{StaticResource ModernComboBox}""/>
                    <StackPanel x:Name=""PyBtnPanel"" Grid.Row=""0"" Grid.Column=""1"" Orientation=""Horizontal"" Margin=""10,0,0,0"">
                      <Button x:Name=""BtnBrowsePy"" Style=""{StaticResource OutlineBtn}"" Height=""38"" Padding=""14,0"" FontSize=""12.5"" Content=""浏览 python.exe"" Margin=""0,0,8,0""/>
                      <Button x:Name=""BtnRescanPy"" Style=""{StaticResource OutlineBtn}"" Height=""38"" Padding=""14,0"" FontSize=""12.5"" Content=""重新扫描""/>
                    </StackPanel>
                  </Grid>
                </StackPanel>
              </Border>

              <Border Background=""#FFFFFF"" BorderBrush=""#E2E8F0"" BorderThickness=""1"" CornerRadius=""15"" Padding=""20,18"" Effect=""{StaticResource CardShadow}"">
                <StackPanel>
                  <Grid x:Name=""EnvHeaderGrid"" Margin=""0,0,0,14"">
                    <Grid.ColumnDefinitions>
                      <ColumnDefinition Width=""*""/>
                      <ColumnDefinition Width=""Auto""/>
                    </Grid.ColumnDefinitions>
                    <Grid.RowDefinitions>
                      <RowDefinition Height=""Auto""/>
                      <RowDefinition Height=""Auto""/>
                    </Grid.RowDefinitions>
                    <StackPanel Grid.Row=""0"" Grid.Column=""0"">
                      <TextBlock Text=""核心组件与离线模型就绪体检"" FontSize=""15"" FontWeight=""Bold"" Foreground=""#0F172A""/>
                      <TextBlock Text=""首次初始化后全部组件将缓存在本地 data 目录，后续启动 0 联网下载、秒开即用"" FontSize=""12"" Foreground=""#64748B"" TextWrapping=""Wrap"" Margin=""0,3,0,0""/>
                    </StackPanel>
                    <Button x:Name=""BtnRunInit"" Grid.Row=""0"" Grid.Column=""1"" HorizontalAlignment=""Right"" Margin=""14,0,0,0"" Style=""{StaticResource PrimaryCtaBtn}"" Height=""40"" Padding=""18,0"" FontSize=""13"">
                      <Button.Background>
                        <LinearGradientBrush StartPoint=""0,0"" EndPoint=""1,1"">
                          <GradientStop Color=""#10B981"" Offset=""0""/>
                          <GradientStop Color=""#059669"" Offset=""1""/>
                        </LinearGradientBrush>
                      </Button.Background>
                      <TextBlock Text=""立即执行一键初始化""/>
                    </Button>
                  </Grid>

                  <ProgressBar x:Name=""EnvProgress"" Height=""4"" IsIndeterminate=""True"" Foreground=""#10B981"" Background=""#E2E8F0"" BorderThickness=""0"" Margin=""0,0,0,12"" Visibility=""Collapsed""/>

                  <Border Background=""#F8FAFC"" CornerRadius=""11"" Padding=""16,12"" Margin=""0,0,0,8"">
                    <Grid>
                      <Grid.ColumnDefinitions>
                        <ColumnDefinition Width=""*""/>
                        <ColumnDefinition Width=""Auto""/>
                      </Grid.ColumnDefinitions>
                      <StackPanel Grid.Column=""0"" Margin=""0,0,12,0"">
                        <TextBlock Text=""1. Python 3.12 运行环境"" FontSize=""13"" FontWeight=""SemiBold"" Foreground=""#0F172A""/>
                        <TextBlock Text=""本机无 Python 时，一键初始化会自动从国内高速源静默安装至 data/python312（免管理员权限）"" FontSize=""11.5"" Foreground=""#64748B"" TextWrapping=""Wrap"" Margin=""0,2,0,0""/>
                      </StackPanel>
                      <TextBlock x:Name=""ChkPythonStatus"" Grid.Column=""1"" VerticalAlignment=""Center"" FontSize=""12.5"" FontWeight=""SemiBold""/>
                    </Grid>
                  </Border>

                  <Border Background=""#F8FAFC"" CornerRadius=""11"" Padding=""16,12"" Margin=""0,0,0,8"">
                    <Grid>
                      <Grid.ColumnDefinitions>
                        <ColumnDefinition Width=""*""/>
                        <ColumnDefinition Width=""Auto""/>
                      </Grid.ColumnDefinitions>
                      <StackPanel Grid.Column=""0"" Margin=""0,0,12,0"">
                        <TextBlock Text=""2. wxautox4 微信适配器与付费自动激活"" FontSize=""13"" FontWeight=""SemiBold"" Foreground=""#0F172A""/>
                        <TextBlock Text=""验证小语Chat 付费授权码后，自动安装最新 wxautox4 并从官方码池一机一码在线激活"" FontSize=""11.5"" Foreground=""#64748B"" TextWrapping=""Wrap"" Margin=""0,2,0,0""/>
                      </StackPanel>
                      <TextBlock x:Name=""ChkWxautoStatus"" Grid.Column=""1"" VerticalAlignment=""Center"" FontSize=""12.5"" FontWeight=""SemiBold""/>
                    </Grid>
                  </Border>

                  <Border Background=""#F8FAFC"" CornerRadius=""11"" Padding=""16,12"" Margin=""0,0,0,8"">
                    <Grid>
                      <Grid.ColumnDefinitions>
                        <ColumnDefinition Width=""*""/>
                        <ColumnDefinition Width=""Auto""/>
                      </Grid.ColumnDefinitions>
                      <StackPanel Grid.Column=""0"" Margin=""0,0,12,0"">
                        <TextBlock Text=""3. Python 核心运行依赖"" FontSize=""13"" FontWeight=""SemiBold"" Foreground=""#0F172A""/>
                        <TextBlock Text=""FastAPI / SQLAlchemy / Qdrant-Client / FastEmbed / Cryptography"" FontSize=""11.5"" Foreground=""#64748B"" TextWrapping=""Wrap"" Margin=""0,2,0,0""/>
                      </StackPanel>
                      <TextBlock x:Name=""ChkDepsStatus"" Grid.Column=""1"" VerticalAlignment=""Center"" FontSize=""12.5"" FontWeight=""SemiBold""/>
                    </Grid>
                  </Border>

                  <Border Background=""#F8FAFC"" CornerRadius=""11"" Padding=""16,12"" Margin=""0,0,0,8"">
                    <Grid>
                      <Grid.ColumnDefinitions>
                        <ColumnDefinition Width=""*""/>
                        <ColumnDefinition Width=""Auto""/>
                      </Grid.ColumnDefinitions>
                      <StackPanel Grid.Column=""0"" Margin=""0,0,12,0"">
                        <TextBlock Text=""4. SQLite 主业务数据库与对话状态库"" FontSize=""13"" FontWeight=""SemiBold"" Foreground=""#0F172A""/>
                        <TextBlock Text=""data/wxbot.db（自动完成 Alembic 迁移与 WAL 模式）+ data/agent-checkpoints.db"" FontSize=""11.5"" Foreground=""#64748B"" TextWrapping=""Wrap"" Margin=""0,2,0,0""/>
                      </StackPanel>
                      <TextBlock x:Name=""ChkSqliteStatus"" Grid.Column=""1"" VerticalAlignment=""Center"" FontSize=""12.5"" FontWeight=""SemiBold""/>
                    </Grid>
                  </Border>

                  <Border Background=""#F8FAFC"" CornerRadius=""11"" Padding=""16,12"" Margin=""0,0,0,8"">
                    <Grid>
                      <Grid.ColumnDefinitions>
                        <ColumnDefinition Width=""*""/>
                        <ColumnDefinition Width=""Auto""/>
                      </Grid.ColumnDefinitions>
                      <StackPanel Grid.Column=""0"" Margin=""0,0,12,0"">
                        <TextBlock Text=""5. 内嵌 Qdrant 向量数据库与混合检索索引"" FontSize=""13"" FontWeight=""SemiBold"" Foreground=""#0F172A""/>
                        <TextBlock Text=""免 Docker 本地持久化（预建知识库集合 + 长期记忆集合 + 17 项过滤索引）"" FontSize=""11.5"" Foreground=""#64748B"" TextWrapping=""Wrap"" Margin=""0,2,0,0""/>
                      </StackPanel>
                      <TextBlock x:Name=""ChkQdrantStatus"" Grid.Column=""1"" VerticalAlignment=""Center"" FontSize=""12.5"" FontWeight=""SemiBold""/>
                    </Grid>
                  </Border>

                  <Border Background=""#F8FAFC"" CornerRadius=""11"" Padding=""16,12"">
                    <Grid>
                      <Grid.ColumnDefinitions>
                        <ColumnDefinition Width=""*""/>
                        <ColumnDefinition Width=""Auto""/>
                      </Grid.ColumnDefinitions>
                      <StackPanel Grid.Column=""0"" Margin=""0,0,12,0"">
                        <TextBlock Text=""6. 三大本地离线 AI 检索引擎"" FontSize=""13"" FontWeight=""SemiBold"" Foreground=""#0F172A""/>
                        <TextBlock Text=""BM25 词法 + BAAI/bge-small-zh-v1.5 向量 + BAAI/bge-reranker-base 语义精排"" FontSize=""11.5"" Foreground=""#64748B"" TextWrapping=""Wrap"" Margin=""0,2,0,0""/>
                      </StackPanel>
                      <TextBlock x:Name=""ChkModelsStatus"" Grid.Column=""1"" VerticalAlignment=""Center"" FontSize=""12.5"" FontWeight=""SemiBold""/>
                    </Grid>
                  </Border>
                </StackPanel>
              </Border>
            </StackPanel>
          </ScrollViewer>

          <!-- VIEW 4: FULL LOG TERMINAL -->
          <Border x:Name=""ViewLogs"" Visibility=""Collapsed"">
            <DockPanel>
              <WrapPanel DockPanel.Dock=""Top"" Margin=""0,0,0,10"">
                <StackPanel Orientation=""Horizontal"" Margin=""0,0,16,6"">
                  <Button x:Name=""BtnFilterAll"" Style=""{StaticResource SmallChipBtn}"" Background=""#0F172A"" Foreground=""#FFFFFF"" Content=""全部日志"" Margin=""0,0,8,0""/>
                  <Button x:Name=""BtnFilterWechat"" Style=""{StaticResource SmallChipBtn}"" Background=""#E2E8F0"" Foreground=""#475569"" Content=""微信收发"" Margin=""0,0,8,0""/>
                  <Button x:Name=""BtnFilterWarn"" Style=""{StaticResource SmallChipBtn}"" Background=""#E2E8F0"" Foreground=""#475569"" Content=""警告与错误""/>
                </StackPanel>

                <StackPanel Orientation=""Horizontal"" Margin=""0,0,0,6"">
                  <Button x:Name=""BtnOpenDataDir"" Style=""{StaticResource SmallChipBtn}"" Background=""#E2E8F0"" Foreground=""#1E293B"" Content=""打开数据目录"" Margin=""0,0,8,0""/>
                  <Button x:Name=""BtnCopyLogs"" Style=""{StaticResource SmallChipBtn}"" Background=""#E2E8F0"" Foreground=""#1E293B"" Content=""复制全部日志"" Margin=""0,0,8,0""/>
                  <Button x:Name=""BtnClearLogs"" Style=""{StaticResource SmallChipBtn}"" Background=""#FEE2E2"" Foreground=""#DC2626"" Content=""清空日志""/>
                </StackPanel>
              </WrapPanel>

              <Border Background=""#0B1120"" CornerRadius=""15"" Padding=""16,14"" Effect=""{StaticResource CardShadow}"">
                <RichTextBox x:Name=""RtbFullLog"" IsReadOnly=""True"" Background=""Transparent"" BorderThickness=""0"" Foreground=""#E2E8F0"" FontFamily=""Consolas, Microsoft YaHei UI"" FontSize=""12.5"" VerticalScrollBarVisibility=""Auto""/>
              </Border>
            </DockPanel>
          </Border>
        </Grid>
      </DockPanel>
    </Grid>
  </Border>
</Window>
";

        /// <summary>
        /// It is readonly, so it can only be assigned in a constructor or a field initializer and
        /// stays fixed for the object's lifetime.
        /// </summary>
        private readonly string _root;
        /// <summary>
        /// This readonly wait handle is fixed for the object's lifetime. An EventWaitHandle can be
        /// set from any thread, and from another process if it was created with a name, which wakes
        /// whatever thread is blocked in a Wait call on it.
        /// </summary>
        private readonly EventWaitHandle _showEvent;
        /// <summary>
        /// A readonly flag, fixed when the object is constructed, so it cannot change while the
        /// window is open.
        /// </summary>
        private readonly bool _previewMode;
        /// <summary>
        /// It is not readonly, so it can be created or replaced after construction. In the markup,
        /// WbHostContainer is an empty grid under WbEmptyOverlay, and nothing in the markup fills
        /// it.
        /// </summary>
        private EmbeddedWorkbenchHost _workbenchHost;
        /// <summary>
        /// A plain Thread runs as a foreground thread unless IsBackground is set, and a live
        /// foreground thread keeps the process from exiting after the window closes.
        /// </summary>
        private Thread _ipcThread;
        /// <summary>
        /// A DispatcherTimer raises Tick on the dispatcher thread it belongs to, so its handler can
        /// change UI elements without marshalling. A slow handler also stalls the UI for as long as
        /// it runs.
        /// </summary>
        private DispatcherTimer _statusTimer;
        /// <summary>
        /// This is a Windows Forms tray icon inside a WPF window, which is why both UI namespaces
        /// are imported. A NotifyIcon that is not disposed can leave a stale icon in the
        /// notification area until the pointer passes over it.
        /// </summary>
        private NotifyIcon _trayIcon;
        /// <summary>
        /// Volatile makes each write visible to other threads without a lock. It does not make a
        /// check-then-set sequence atomic, so two threads can both see false before either one
        /// writes.
        /// </summary>
        private volatile bool _allowExit;
        /// <summary>
        /// Volatile for the same reason as the exit flag. A read followed by a separate write is
        /// still two steps, so this flag alone cannot stop two callers from starting at once.
        /// </summary>
        private volatile bool _isInitializing;
        /// <summary>
        /// Volatile so that a value written on a worker thread is seen by the UI thread without
        /// locking. The dashboard's Open UI button starts disabled in the markup, whatever this
        /// flag holds.
        /// </summary>
        private volatile bool _serverListening;
        /// <summary>
        /// A Process handle holds an OS handle until it is disposed. Reading HasExited or ExitCode
        /// on a process that was never started throws, so code that uses this field must first
        /// check it for null and check its state.
        /// </summary>
        private Process _serverProc;
        /// <summary>
        /// This is a separate handle from the server process, so the two child processes can run
        /// and end independently, each with its own lifetime and exit code.
        /// </summary>
        private Process _initProc;
        /// <summary>
        /// Maps to RootOuterBorder, the 1-pixel #CBD5E1 frame around all content. With no system
        /// frame, it is the only visible edge of the window.
        /// </summary>
        private Border _rootOuterBorder;
        /// <summary>
        /// Maps to ColSidebar, the first grid column, which is 224 pixels wide in the markup. The
        /// second column is star-sized, so any width set here is taken directly from the
        /// workspace's share.
        /// </summary>
        private ColumnDefinition _colSidebar;
        /// <summary>
        /// Maps to BrandHeader, the horizontal panel docked at the top of the sidebar that holds
        /// the 40-by-40 logo tile and the brand text.
        /// </summary>
        private StackPanel _brandHeader;
        /// <summary>
        /// Maps to BrandTextPanel, the part of the brand header beside the logo. It holds the
        /// product name, the PRO badge and the version line.
        /// </summary>
        private StackPanel _brandTextPanel;
        /// <summary>
        /// Maps to NavSectionTitle, the small grey heading above the four navigation buttons, with
        /// a left margin of 24 and vertical margins of 6 and 8.
        /// </summary>
        private TextBlock _navSectionTitle;
        /// <summary>
        /// The label inside NavDashboard. It is held on its own, apart from the button's icon, so
        /// the text can change without rebuilding the button's StackPanel content.
        /// </summary>
        private TextBlock _navTextDashboard;
        /// <summary>
        /// The label inside NavWorkbench. In the markup it sits in a left-aligned StackPanel, while
        /// WbOnlineDot is right-aligned in the same grid.
        /// </summary>
        private TextBlock _navTextWorkbench;
        /// <summary>
        /// The label inside NavEnv. It shares a grid with EnvAlertDot, and the dot is pinned to the
        /// right edge whatever the label's length.
        /// </summary>
        private TextBlock _navTextEnv;
        /// <summary>
        /// The label inside NavLogs. Unlike the workbench and environment buttons, this button has
        /// no status dot in the markup.
        /// </summary>
        private TextBlock _navTextLogs;
        /// <summary>
        /// Maps to SideStatusCard, the rounded #172033 card at the top of the sidebar's bottom
        /// stack. Its margin places it 8 pixels above the update button.
        /// </summary>
        private Border _sideStatusCard;
        /// <summary>
        /// Maps to TxtSideStatus. Its markup text reads as standby, and it sits 9 pixels to the
        /// right of SideStatusDot.
        /// </summary>
        private TextBlock _txtSideStatus;
        /// <summary>
        /// The label of BtnSideDocs. The button itself has no field here; only its text is held.
        /// </summary>
        private TextBlock _txtSideDocs;
        /// <summary>
        /// The label of BtnSideTray. As with the docs button, only the text has a field and the
        /// button does not.
        /// </summary>
        private TextBlock _txtSideTray;
        /// <summary>
        /// The label of BtnSideExit. Its red #F87171 colour comes from the Foreground set on the
        /// button, which the TextBlock inherits.
        /// </summary>
        private TextBlock _txtSideExit;
        /// <summary>
        /// Maps to BtnWinMax in the custom top bar. WinCtrlBtn gives it a size of 34 by 30 and a
        /// light grey hover background.
        /// </summary>
        private System.Windows.Controls.Button _btnWinMax;
        /// <summary>
        /// Maps to IcoWinMax, which draws a square from 3,3 to 12,12. Its Stroke is bound to the
        /// button's Foreground, so the icon darkens on hover along with the button.
        /// </summary>
        private System.Windows.Shapes.Path _icoWinMax;
        /// <summary>
        /// Maps to WorkbenchTopActions, which starts Collapsed. It holds the reload and pop-out
        /// chips, and with a right margin of 10 it sits left of the window buttons once shown.
        /// </summary>
        private StackPanel _workbenchTopActions;
        /// <summary>
        /// Maps to WorkspaceContainer, which has a margin of 24 pixels left and right and 20 pixels
        /// top and bottom. All four views share its single cell.
        /// </summary>
        private Grid _workspaceContainer;
        /// <summary>
        /// Maps to KpiGrid, a UniformGrid with three columns, so each KPI card gets exactly one
        /// third of the width whatever its content.
        /// </summary>
        private UniformGrid _kpiGrid;
        /// <summary>
        /// The first KPI card. Its margin is 0,0,10,0, which leaves it flush with the left edge.
        /// </summary>
        private Border _kpiCard1;
        /// <summary>
        /// The middle KPI card. Its margin is 5,0,5,0, so each gap is 10 plus 5, or 15 pixels,
        /// matching the outer cards.
        /// </summary>
        private Border _kpiCard2;
        /// <summary>
        /// The third KPI card. Its margin is 10,0,0,0, which leaves it flush with the right edge,
        /// so the three cards keep equal 15-pixel gaps.
        /// </summary>
        private Border _kpiCard3;
        /// <summary>
        /// Maps to MiniLogCard, the dark log card below the hero card on the dashboard. A MinHeight
        /// of 170 keeps it that tall even when the log is empty.
        /// </summary>
        private Border _miniLogCard;
        /// <summary>
        /// Maps to HeroTopGrid, which has two columns (star and Auto) and two Auto rows. In the
        /// markup, the title sits in row 0, column 0 and the controls in row 0, column 1.
        /// </summary>
        private Grid _heroTopGrid;
        /// <summary>
        /// Maps to HeroControlsPanel, which holds the mode segment and the port box. Its left
        /// margin of 14 keeps it apart from the title in the next column.
        /// </summary>
        private StackPanel _heroControlsPanel;
        /// <summary>
        /// Maps to PySelectGrid, which has the same two-column, two-row layout as the hero grid.
        /// The combo box is in the star column and the button panel in the Auto column of row 0.
        /// </summary>
        private Grid _pySelectGrid;
        /// <summary>
        /// Maps to PyBtnPanel, which holds the browse and rescan buttons. Its left margin of 10
        /// separates it from the Python combo box.
        /// </summary>
        private StackPanel _pyBtnPanel;
        /// <summary>
        /// Maps to EnvHeaderGrid, the heading area of the readiness card, with the run-init button
        /// in the Auto column of row 0.
        /// </summary>
        private Grid _envHeaderGrid;
        /// <summary>
        /// Maps to NavDashboard. NavBtn shows its left green bar only while Tag equals the string
        /// active, so Tag sets which entry looks selected.
        /// </summary>
        private System.Windows.Controls.Button _navDashboard;
        /// <summary>
        /// Maps to NavWorkbench. Its content is a Grid rather than a StackPanel, so that the online
        /// dot can be aligned to the right of the label.
        /// </summary>
        private System.Windows.Controls.Button _navWorkbench;
        /// <summary>
        /// Maps to NavEnv. Like the workbench entry, it holds a Grid so that its amber alert dot
        /// can sit at the right edge.
        /// </summary>
        private System.Windows.Controls.Button _navEnv;
        /// <summary>
        /// Maps to NavLogs. The highlight rule is the same as for the other entries: Tag active
        /// shows the indicator, and any other value hides it.
        /// </summary>
        private System.Windows.Controls.Button _navLogs;
        /// <summary>
        /// Maps to EnvAlertDot, an amber #F59E0B dot 7 pixels across that starts Collapsed. Because
        /// it is Collapsed rather than Hidden, it takes no layout space until shown.
        /// </summary>
        private Border _envAlertDot;
        /// <summary>
        /// Maps to WbOnlineDot, a green 7-pixel dot that starts Collapsed, inside the workbench
        /// navigation button.
        /// </summary>
        private Border _wbOnlineDot;
        /// <summary>
        /// Typed as FrameworkElement because ViewDashboard is a ScrollViewer while the other views
        /// are a Grid and a Border. The general type is enough to switch Visibility.
        /// </summary>
        private FrameworkElement _viewDashboard;
        /// <summary>
        /// Maps to ViewWorkbench, a Grid that starts Collapsed. It holds the host container and,
        /// drawn over it, the empty-state overlay.
        /// </summary>
        private Grid _viewWorkbench;
        /// <summary>
        /// Maps to WbHostContainer, which is empty in the markup. Because it comes before
        /// WbEmptyOverlay in the same cell, the overlay draws over anything placed in it until the
        /// overlay is collapsed.
        /// </summary>
        private Grid _wbHostContainer;
        /// <summary>
        /// Maps to WbEmptyOverlay, which has an opaque #F4F7FA background and 28 pixels of padding,
        /// so while it is Visible it fully hides the host container beneath it.
        /// </summary>
        private Border _wbEmptyOverlay;
        /// <summary>
        /// Maps to WbEmptyTitle, the centred 18-point heading of the empty-state card. It wraps
        /// inside the card's MaxWidth of 520.
        /// </summary>
        private TextBlock _wbEmptyTitle;
        /// <summary>
        /// Maps to WbEmptyDesc, the wrapped description under the empty-state title, with a line
        /// height of 21 and a bottom margin of 22.
        /// </summary>
        private TextBlock _wbEmptyDesc;
        /// <summary>
        /// Maps to BtnWbStartNow, the green call-to-action in the empty-state card, centred with 28
        /// pixels of horizontal padding.
        /// </summary>
        private System.Windows.Controls.Button _btnWbStartNow;
        /// <summary>
        /// Maps to BtnWbExternalFallback, which starts Collapsed and sits 10 pixels under the start
        /// button once it is shown.
        /// </summary>
        private System.Windows.Controls.Button _btnWbExternalFallback;
        /// <summary>
        /// Typed as FrameworkElement because ViewEnv is a ScrollViewer. It starts Collapsed and
        /// shares the workspace cell with the other views.
        /// </summary>
        private FrameworkElement _viewEnv;
        /// <summary>
        /// Typed as FrameworkElement because ViewLogs is a Border. It starts Collapsed, and its
        /// RichTextBox fills the space left under the filter bar.
        /// </summary>
        private FrameworkElement _viewLogs;
        /// <summary>
        /// Maps to TxtHeaderTitle. Its markup text matches the dashboard entry's label, because the
        /// dashboard is the view that starts visible.
        /// </summary>
        private TextBlock _txtHeaderTitle;
        /// <summary>
        /// Maps to TxtHeaderSub. Character-ellipsis trimming cuts long subtitles off at the star
        /// column's width rather than wrapping them.
        /// </summary>
        private TextBlock _txtHeaderSub;
        /// <summary>
        /// Maps to SideStatusDot, a 9-pixel circle that starts grey #64748B. A corner radius of 5
        /// on a 9-pixel square makes it round.
        /// </summary>
        private Border _sideStatusDot;
        /// <summary>
        /// Maps to KpiServiceVal, the 18-point bold value line of the first KPI card, trimmed with
        /// an ellipsis when it overflows.
        /// </summary>
        private TextBlock _kpiServiceVal;
        private TextBlock _kpiServiceSub;
        /// <summary>
        /// Maps to KpiServicePill. Its corner radius of 99 exceeds half its height, which makes the
        /// ends fully round; it starts with a neutral #F1F5F9 background.
        /// </summary>
        private Border _kpiServicePill;
        /// <summary>
        /// Maps to KpiServicePillText, which starts slate #475569. Since the pill's Background and
        /// this Foreground are set separately, the two are changed separately.
        /// </summary>
        private TextBlock _kpiServicePillText;
        /// <summary>
        /// Maps to KpiWechatVal, the second card's value line, which starts with a
        /// checking-in-progress text.
        /// </summary>
        private TextBlock _kpiWechatVal;
        /// <summary>
        /// Maps to KpiWechatSub, the caption under the second card's value.
        /// </summary>
        private TextBlock _kpiWechatSub;
        /// <summary>
        /// Maps to KpiWechatPill, which starts amber #FEF3C7 to show a pending check.
        /// </summary>
        private Border _kpiWechatPill;
        /// <summary>
        /// Maps to KpiWechatPillText, which starts dark amber #B45309 to match its pill.
        /// </summary>
        private TextBlock _kpiWechatPillText;
        /// <summary>
        /// Maps to KpiModelVal, the third card's value line, which also starts as checking.
        /// </summary>
        private TextBlock _kpiModelVal;
        /// <summary>
        /// Maps to KpiModelSub, the caption that names the storage and model parts under the third
        /// card's value.
        /// </summary>
        private TextBlock _kpiModelSub;
        /// <summary>
        /// Maps to KpiModelPill, which starts orange #FFEDD5 as a pending state.
        /// </summary>
        private Border _kpiModelPill;
        /// <summary>
        /// Maps to KpiModelPillText, which starts #C2410C to match the orange pill.
        /// </summary>
        private TextBlock _kpiModelPillText;
        /// <summary>
        /// Maps to BtnModeWxauto, one half of a two-button segment. SegmentBtn has no triggers and
        /// only binds Background, so the look of the selected half comes entirely from the colours
        /// set on each button.
        /// </summary>
        private System.Windows.Controls.Button _btnModeWxauto;
        /// <summary>
        /// Maps to BtnModeMock, the other half of the segment. The same rule applies: the selected
        /// look comes only from the Background and Foreground set on it.
        /// </summary>
        private System.Windows.Controls.Button _btnModeMock;
        /// <summary>
        /// Maps to TxtPort, a plain TextBox that starts at 8000 and is 46 pixels wide. Nothing in
        /// the markup limits input to digits, so its text must be parsed and range-checked before
        /// use as a port, which runs from 1 to 65535.
        /// </summary>
        private System.Windows.Controls.TextBox _txtPort;
        /// <summary>
        /// Maps to BtnToggleStart, a PrimaryCtaBtn with a green gradient. The style drops its
        /// opacity to 0.45 when disabled and to 0.92 on hover.
        /// </summary>
        private System.Windows.Controls.Button _btnToggleStart;
        /// <summary>
        /// Maps to TxtToggleStartLabel, the text half of the toggle button. It is held apart so the
        /// label can change without replacing the button content.
        /// </summary>
        private TextBlock _txtToggleStartLabel;
        /// <summary>
        /// Maps to IcoToggleStart, a filled white triangle from 4,2.5 to 13.5,8 and 4,13.5. Its
        /// Data is the only part to change if the icon is swapped.
        /// </summary>
        private System.Windows.Shapes.Path _icoToggleStart;
        /// <summary>
        /// Maps to BtnOpenUi, which starts with IsEnabled False. Through PrimaryCtaBtn, that shows
        /// it at 45 percent opacity until it is enabled.
        /// </summary>
        private System.Windows.Controls.Button _btnOpenUi;
        /// <summary>
        /// Maps to BtnQuickInit, an OutlineBtn whose green Background, BorderBrush and Foreground
        /// override the style's white and slate defaults.
        /// </summary>
        private System.Windows.Controls.Button _btnQuickInit;
        /// <summary>
        /// Maps to DashProgress, an indeterminate 4-pixel bar that starts Collapsed. Because it is
        /// indeterminate it needs no value updates, only its Visibility toggled.
        /// </summary>
        private System.Windows.Controls.ProgressBar _dashProgress;
        private TextBlock _txtBusyBanner;
        /// <summary>
        /// Maps to CmbPython, styled with ModernComboBox. The template's item host is a plain
        /// StackPanel in a ScrollViewer with a popup no taller than 260 pixels, so every item is
        /// created at once and long lists scroll.
        /// </summary>
        private System.Windows.Controls.ComboBox _cmbPython;
        /// <summary>
        /// Maps to BtnBrowsePy, an OutlineBtn 38 pixels tall, which matches the combo box height
        /// beside it.
        /// </summary>
        private System.Windows.Controls.Button _btnBrowsePy;
        /// <summary>
        /// Maps to BtnRescanPy, the right-most button in PyBtnPanel, also 38 pixels tall.
        /// </summary>
        private System.Windows.Controls.Button _btnRescanPy;
        /// <summary>
        /// Maps to BtnRunInit, a 40-pixel PrimaryCtaBtn in the Auto column of the environment
        /// header grid.
        /// </summary>
        private System.Windows.Controls.Button _btnRunInit;
        /// <summary>
        /// Maps to EnvProgress, an indeterminate bar that starts Collapsed and sits 12 pixels above
        /// the first readiness row.
        /// </summary>
        private System.Windows.Controls.ProgressBar _envProgress;
        /// <summary>
        /// Maps to TxtLicenseSummary, a wrapping text in the licence card that starts with a
        /// detecting-status message.
        /// </summary>
        private TextBlock _txtLicenseSummary;
        /// <summary>
        /// Maps to BtnCopyMachineCode, an OutlineBtn reduced to 36 pixels tall and 12-point text.
        /// </summary>
        private System.Windows.Controls.Button _btnCopyMachineCode;
        /// <summary>
        /// Maps to BtnActivateLicense, a 36-pixel PrimaryCtaBtn with a green gradient, placed at
        /// the right end of the licence card.
        /// </summary>
        private System.Windows.Controls.Button _btnActivateLicense;
        /// <summary>
        /// Maps to ChkPythonStatus. It has no Text or Foreground in the markup, so it stays blank
        /// until set, and its colour is inherited until assigned.
        /// </summary>
        private TextBlock _chkPythonStatus;
        /// <summary>
        /// Maps to ChkDepsStatus, the status text for the third readiness row. Like the other check
        /// fields, it is blank in the markup.
        /// </summary>
        private TextBlock _chkDepsStatus;
        /// <summary>
        /// Maps to ChkWxautoStatus, the status text for the second readiness row. The declaration
        /// order of these fields does not follow the row order of the markup.
        /// </summary>
        private TextBlock _chkWxautoStatus;
        /// <summary>
        /// Maps to ChkSqliteStatus, the status text for the fourth readiness row.
        /// </summary>
        private TextBlock _chkSqliteStatus;
        /// <summary>
        /// Maps to ChkQdrantStatus, the status text for the fifth readiness row.
        /// </summary>
        private TextBlock _chkQdrantStatus;
        /// <summary>
        /// Maps to ChkModelsStatus, the status text for the sixth and last readiness row, whose
        /// border has no bottom margin.
        /// </summary>
        private TextBlock _chkModelsStatus;
        /// <summary>
        /// A nullable bool holds three states, so null stays distinct from a stored false. Code
        /// that reads it must handle HasValue being false apart from a false value.
        /// </summary>
        private bool? _wxautoActivatedCache;
        /// <summary>
        /// Volatile so that a check started on another thread is seen from the UI thread. The read
        /// and the later set are separate steps, not one atomic operation.
        /// </summary>
        private volatile bool _isCheckingWxautoAct;
        /// <summary>
        /// Maps to RtbMiniLog, a read-only RichTextBox in the dashboard log card. IsReadOnly blocks
        /// user edits but still allows the document to be changed from code.
        /// </summary>
        private System.Windows.Controls.RichTextBox _rtbMiniLog;
        /// <summary>
        /// Maps to RtbFullLog, the read-only RichTextBox filling the logs view below its toolbar,
        /// on a #0B1120 background.
        /// </summary>
        private System.Windows.Controls.RichTextBox _rtbFullLog;
        /// <summary>
        /// Maps to BtnFilterAll, which starts dark #0F172A with white text while the other two
        /// filters start light. SmallChipBtn only changes opacity on hover, so these colours alone
        /// show which filter is active.
        /// </summary>
        private System.Windows.Controls.Button _btnFilterAll;
        /// <summary>
        /// Maps to BtnFilterWechat, which starts with the light #E2E8F0 and #475569 pair used for
        /// an inactive filter.
        /// </summary>
        private System.Windows.Controls.Button _btnFilterWechat;
        /// <summary>
        /// Maps to BtnFilterWarn, which also starts light. It is the last chip in the filter group
        /// and has no right margin.
        /// </summary>
        private System.Windows.Controls.Button _btnFilterWarn;
        /// <summary>
        /// Maps to TxtBrandVersion, the small grey line under the product name in the brand header,
        /// whose markup text is fixed.
        /// </summary>
        private TextBlock _txtBrandVersion;
        /// <summary>
        /// Maps to BtnSideUpdate, the first SideMiniBtn under the status card. SideMiniBtn turns it
        /// white on #1E293B when hovered.
        /// </summary>
        private System.Windows.Controls.Button _btnSideUpdate;
        /// <summary>
        /// Maps to TxtSideUpdate, the label between the update button's download icon and its alert
        /// dot.
        /// </summary>
        private TextBlock _txtSideUpdate;
        /// <summary>
        /// Maps to UpdateAlertDot, a green 7-pixel dot that starts Collapsed, placed 8 pixels right
        /// of the update label.
        /// </summary>
        private Border _updateAlertDot;
        /// <summary>
        /// Maps to UpdateBanner, docked at the top under the top bar and starting Collapsed. Once
        /// shown, it pushes the workspace down instead of covering it, because the DockPanel lays
        /// out docked children before the filling view area.
        /// </summary>
        private Border _updateBanner;
        /// <summary>
        /// Maps to TxtUpdateBannerTitle, the bold dark-green heading beside the banner's fixed
        /// green dot.
        /// </summary>
        private TextBlock _txtUpdateBannerTitle;
        /// <summary>
        /// Maps to TxtUpdateBannerSub, which starts empty and is indented 16 pixels to line up
        /// under the title text past the dot.
        /// </summary>
        private TextBlock _txtUpdateBannerSub;
        /// <summary>
        /// Maps to UpdateBannerProgress, a determinate bar from 0 to 100 that starts at 0 and
        /// Collapsed. A value of 37 fills 37 percent of its width.
        /// </summary>
        private System.Windows.Controls.ProgressBar _updateBannerProgress;
        /// <summary>
        /// Maps to BtnUpdateDetails, a white chip, the left-most of the banner's three buttons.
        /// </summary>
        private System.Windows.Controls.Button _btnUpdateDetails;
        /// <summary>
        /// Maps to BtnUpdateAction, the solid #059669 chip between the details and dismiss buttons.
        /// </summary>
        private System.Windows.Controls.Button _btnUpdateAction;
        /// <summary>
        /// Maps to BtnUpdateDismiss, a WinCtrlBtn shrunk to 26 by 26 that draws a small close mark
        /// in #047857.
        /// </summary>
        private System.Windows.Controls.Button _btnUpdateDismiss;
        /// <summary>
        /// A second DispatcherTimer, separate from the status timer, so the two can run at
        /// different intervals and be stopped on their own. Its Tick also runs on the UI thread.
        /// </summary>
        private DispatcherTimer _updateCheckTimer;
        /// <summary>
        /// Not readonly, so it can be replaced or cleared after construction. Null stays distinct
        /// from any value held here.
        /// </summary>
        private UpdateReleaseInfo _availableUpdate;
        /// <summary>
        /// Kept apart from the release info, so an available release and a staged package are two
        /// separate pieces of state, and each can be null while the other is set.
        /// </summary>
        private StagedUpdatePackage _stagedUpdate;
        /// <summary>
        /// Volatile so that a flag set by a worker thread is seen at once by UI code. It does not
        /// by itself make checking and setting one atomic step.
        /// </summary>
        private volatile bool _isCheckingUpdate;
        /// <summary>
        /// Volatile for the same visibility reason, kept separate from the checking flag so that a
        /// download and a check each have their own busy state.
        /// </summary>
        private volatile bool _isDownloadingUpdate;

        /// <summary>
        /// Win32 DwmSetWindowAttribute returns an HRESULT in which 0 means success. The value is
        /// passed by ref, and attrSize must be its size in bytes, which is 4 for an int. The hwnd
        /// must belong to a window that already has a native handle, and WPF creates that handle
        /// only when the window is shown or its interop helper creates it.
        /// </summary>
        [DllImport("dwmapi.dll", EntryPoint = "DwmSetWindowAttribute")]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int attrValue, int attrSize);
    }
}
