/*
 * A settings panel edits a private clone of FileNamingOptions and shows live example paths. The
 * constructor fills the controls and builds one scrolling stack. It then sends every control's
 * change event to a local Changed routine. Changed copies the controls back into the clone via
 * Save, shows or hides the video and custom folder fields, validates the clone, and renders
 * example image and video paths under the owner's draft storage folder. Apply runs the supplied
 * callback and then saves. UsePattern and UseFolderPattern set controls whose change events
 * refresh the clone and the examples.
 */
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using DorriTia.Core;
using Windows.Storage.Streams;

namespace DorriTia.App;

public sealed partial class MainWindow {
    private sealed class FileNamingEditor {
        public Grid View { get; } = new(){Padding=new(18)};
        private readonly TextBox image=new(){Header="Image pattern"},video=new(){Header="Video pattern"},prefix=new(){Header="Prefix"},suffix=new(){Header="Suffix"},folderPattern=new(){Header="Folder pattern"};
        private readonly ToggleSwitch separate=new(){Header="Separate video pattern"},lowercase=new(){Header="Lowercase"},utc=new(){Header="UTC timestamps"};
        /// <summary>
        /// Maximum length is limited to 20–120 characters and starts at 120.
        /// </summary>
        private readonly ComboBox spaces,collision,folders;private readonly NumberBox length=new(){Header="Maximum characters",Minimum=20,Maximum=120,Value=120};
        private readonly TextBlock examples=new(){TextWrapping=TextWrapping.Wrap};
        private readonly StackPanel details=new();private readonly FileNamingOptions o;
        private readonly ScreenshotRecord sample;
        private readonly Action? previous;
        private TextChangedEventHandler? coreClickHandler;
        private SelectionChangedEventHandler? coreChangeHandler;
        private RoutedEventHandler? coreCheckedHandler;
        public FileNamingEditor(MainWindow owner,string title,FileNamingOptions source,ScreenshotRecord sample,Action? previous){
            this.sample=sample;
            this.previous=previous;
            // Edits go to this copy; the source options are not changed here.
            o=Clone(source);
            // Controls are filled before any handler is attached, so these assignments do not call
            // Changed.
            separate.IsOn=o.SeparateVideoPattern;lowercase.IsOn=o.Lowercase;utc.IsOn=o.Utc;
            folderPattern.Text=o.FolderPattern;
            image.Text=o.ImagePattern;video.Text=o.VideoPattern;prefix.Text=o.Prefix;suffix.Text=o.Suffix;length.Value=o.MaxLength;
            Button help=new(){Content="?",Width=36,Height=32,HorizontalAlignment=HorizontalAlignment.Right};help.Click+=async (_,_)=>await owner.ShowNamingHelpAsync();
            details.Children.Add(help);
            details.Children.Add(new TextBlock{Text=title,TextWrapping=TextWrapping.Wrap});
            details.Children.Add(image);details.Children.Add(separate);details.Children.Add(video);details.Children.Add(prefix);details.Children.Add(suffix);
            // Combo adds each box to details as it is created, so the three combos sit between the
            // suffix box and the folder pattern box.
            spaces=Combo(owner,"NamingSpaces",["keep","underscore","hyphen"],["NamingSpaceKeep","NamingSpaceUnderscore","NamingSpaceHyphen"],o.Spaces);
            collision=Combo(owner,"NamingCollision",["number","id"],["NamingCollisionNumber","NamingCollisionId"],o.Collision);
            folders=Combo(owner,"NamingFolders",["none","year","month","day","custom"],["NamingFolderNone","NamingFolderYear","NamingFolderMonth","NamingFolderDay","NamingFolderCustom"],o.DateFolders);
            details.Children.Add(folderPattern);details.Children.Add(lowercase);details.Children.Add(utc);details.Children.Add(length);details.Children.Add(examples);
            ScrollViewer scroll=new(){Content=details};
            Grid.SetRow(scroll,0);
            View.Children.Add(scroll);
            void LengthChanged(NumberBox _,NumberBoxValueChangedEventArgs __)=>Changed();
            void Changed(){
                Save();
                video.Visibility=separate.IsOn?Visibility.Visible:Visibility.Collapsed;
                // Index 4 is "custom", the only choice that uses the folder pattern text.
                folderPattern.Visibility=folders.SelectedIndex==4?Visibility.Visible:Visibility.Collapsed;
                var error=FileNaming.Validate(o);
                // A validation error is shown as a localized message in place of the examples.
                if(error!=null){examples.Text=owner.l[error];return;}
                // Path errors, such as an overlong folder, show a fixed message; other exception
                // types propagate.
                try{examples.Text=Example("image",".png")+"\n"+Example("video",".mp4");}catch(Exception ex) when(ex is ArgumentException or IOException or NotSupportedException){examples.Text=owner.l["NamingFolderTooLong"];}
            }
            // Sets MediaKind on the shared sample record, so after a full refresh the sample is
            // left as "video".
            string Example(string kind,string extension){sample.MediaKind=kind;return Path.Combine(FileNaming.Folder(owner.settingsDraft.StorageFolder,o,sample),FileNaming.Stem(o,sample)+extension);}
            coreChangeHandler=(_,_) => Changed();
            coreClickHandler=(_,_) => Changed();
            coreCheckedHandler=(_,_) => Changed();
            image.TextChanged += coreClickHandler;
            video.TextChanged += coreClickHandler;
            prefix.TextChanged += coreClickHandler;
            suffix.TextChanged += coreClickHandler;
            folderPattern.TextChanged += coreClickHandler;
            spaces.SelectionChanged += coreChangeHandler;
            collision.SelectionChanged += coreChangeHandler;
            folders.SelectionChanged += coreChangeHandler;
            separate.Toggled += coreCheckedHandler;
            lowercase.Toggled += coreCheckedHandler;
            utc.Toggled += coreCheckedHandler;
            length.ValueChanged += LengthChanged;
            // The first run also normalizes the clone, because Save writes the clamped control
            // values back.
            Changed();
        }

        public void Apply(){previous?.Invoke();Save();}
        public void UsePattern(string pattern){image.Text=pattern;}
        public void UseFolderPattern(string pattern){folderPattern.Text=pattern;folders.SelectedIndex=4;}
        private ComboBox Combo(MainWindow owner,string key,string[] ids,string[] labels,string value) {
            // An unknown value gives IndexOf −1, which is clamped to 0; an unrecognised spacing
            // value therefore shows and saves as "keep".
            ComboBox box=new(){Header=owner.l[key],ItemsSource=labels.Select(k=>owner.l[k]).ToArray(),SelectedIndex=Math.Max(0,Array.IndexOf(ids,value)),HorizontalAlignment=HorizontalAlignment.Stretch};
            Ui.Name(box,owner.l[key]);
            details.Children.Add(box);
            return box;
        }
        private void Save(){
            o.ImagePattern=image.Text;o.VideoPattern=video.Text;o.SeparateVideoPattern=separate.IsOn;o.Prefix=prefix.Text;o.Suffix=suffix.Text;
            // These id arrays must match the order passed to Combo; a cleared selection (−1) maps
            // to the first entry.
            o.Spaces=new[]{"keep","underscore","hyphen"}[Math.Max(0,spaces.SelectedIndex)];
            // Any index other than 1 saves "number".
            o.Collision=collision.SelectedIndex==1?"id":"number";
            o.DateFolders=new[]{"none","year","month","day","custom"}[Math.Max(0,folders.SelectedIndex)];o.FolderPattern=folderPattern.Text;
            // A cleared NumberBox reports NaN, which saves 120; other values are truncated, so
            // 45.7 saves 45.
            o.Lowercase=lowercase.IsOn;o.Utc=utc.IsOn;o.MaxLength=double.IsNaN(length.Value)?120:(int)length.Value;
        }
    }
}
