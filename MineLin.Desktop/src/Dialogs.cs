/*
 * Builds two modal Avalonia dialogs in code. Each is a fixed-width, non-resizable window centered
 * on its owner, with a right-aligned button row. Each awaits ShowDialog and then returns a local
 * value that the button click handlers set. Closing the window any other way returns the default
 * result.
 */
using Avalonia.Controls;
using Avalonia.Layout;
namespace MineLin.Desktop;
/// <summary>
/// Confirm returns true only if the action button sets answer before closing. The cancel button, or
/// closing the window by other means, leaves it false.
/// </summary>
public static class Dialogs{public static async Task<bool> Confirm(Window owner,string headline,string message,string action){var window=new Window{Title="Potwierdzenie",Width=500,SizeToContent=SizeToContent.Height,CanResize=false,WindowStartupLocation=WindowStartupLocation.CenterOwner};var panel=new StackPanel{Margin=new Avalonia.Thickness(24),Spacing=16};panel.Children.Add(new TextBlock{Text=headline,FontSize=20,FontWeight=Avalonia.Media.FontWeight.SemiBold});panel.Children.Add(new TextBlock{Text=message,TextWrapping=Avalonia.Media.TextWrapping.Wrap});var row=new StackPanel{Orientation=Orientation.Horizontal,HorizontalAlignment=HorizontalAlignment.Right,Spacing=10};bool answer=false;var cancel=new Button{Content="Zostań"};cancel.Click+=(_,_)=>window.Close();var confirm=new Button{Content=action};confirm.Click+=(_,_)=>{answer=true;window.Close();};row.Children.Add(cancel);row.Children.Add(confirm);panel.Children.Add(row);window.Content=panel;await window.ShowDialog(owner);return answer;}
/// <summary>
/// Name returns the text box contents as-is, without trimming or validation, only when save is
/// clicked; otherwise it returns null. IsDefault lets Enter trigger save.
/// </summary>
public static async Task<string?> Name(Window owner,string value,string caption){var window=new Window{Title=caption,Width=460,SizeToContent=SizeToContent.Height,CanResize=false,WindowStartupLocation=WindowStartupLocation.CenterOwner};var panel=new StackPanel{Margin=new Avalonia.Thickness(24),Spacing=12};var text=new TextBox{Text=value,Watermark=caption};string? answer=null;var row=new StackPanel{Orientation=Orientation.Horizontal,HorizontalAlignment=HorizontalAlignment.Right,Spacing=10};var cancel=new Button{Content="Anuluj"};cancel.Click+=(_,_)=>window.Close();var save=new Button{Content="Zapisz",IsDefault=true};save.Click+=(_,_)=>{answer=text.Text;window.Close();};row.Children.Add(cancel);row.Children.Add(save);panel.Children.Add(text);panel.Children.Add(row);window.Content=panel;await window.ShowDialog(owner);return answer;}
}
