/*
 * AppWindow turns a XAML window loaded from embedded resources into an editor for a Catalog of
 * Product rows grouped by GroupName, with group cards, a SKU grid and a form of text inputs. Edits
 * go from the inputs through ReadForm into a validated copy of the selected product. An 800 ms
 * DispatcherTimer then calls SaveSelected, which puts that copy into catalog.Products, persists it
 * and rolls the list back if the save throws. Two shared flags gate every event handler: loading
 * mutes reactions to changes the code makes itself, and dirty marks form text that ResolveChanges
 * must save or discard before any navigation. After a state change, RebuildFilter, RefreshGrid,
 * LoadProduct and SelectRow are called in that order to bring the views back in step, while
 * SmokeTest and CloudSmokeTest script the same window and throw at the first failed check.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Reflection;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Markup;
using System.Windows.Threading;
using Microsoft.Win32;
using Roi;

/// <summary>
/// Owns the loaded Window and its event wiring. SwitchAccount tells the caller whether the window
/// closed because of sign-out rather than a plain close.
/// </summary>
public sealed class AppWindow {
    /// <summary>
    /// Used only by CheckResizeEdges, to ask the native window which resize region a screen point
    /// falls in.
    /// </summary>
    [DllImport("user32.dll", EntryPoint="SendMessage")]
    private static extern IntPtr SendMessage(IntPtr window, int message, IntPtr wParam, IntPtr lParam);
    public readonly Window Window;
    private readonly Catalog catalog;
    private readonly string dataPath;
    /// <summary>
    /// Null in local mode. When set, the constructor points catalog.Persist at it and shows the
    /// account controls, and ResolveChanges, Export and Help behave differently.
    /// </summary>
    private readonly CloudClient cloud;
    /// <summary>
    /// Set to true only by the SignOut button, just before the window is closed.
    /// </summary>
    public bool SwitchAccount { get; private set; }
    private readonly DataGrid grid;
    private readonly ListBox filter;
    private readonly TextBox search;
    /// <summary>
    /// Keyed by field name without the "Input" suffix, for example "Price" maps to the control
    /// named PriceInput.
    /// </summary>
    private readonly Dictionary<string, TextBox> inputs=new Dictionary<string, TextBox>();
    /// <summary>
    /// Decoded images keyed by image id. Filled from catalog.Images at startup and by
    /// SetProductImage; Attach reads it to set each product's Thumbnail.
    /// </summary>
    private readonly Dictionary<string, ImageSource> images=new Dictionary<string, ImageSource>();
    /// <summary>
    /// Debounce timer for automatic saving. Operations that replace or read the form stop it first,
    /// so a save can't fire in the middle of them.
    /// </summary>
    private readonly DispatcherTimer autosave=new DispatcherTimer();
    /// <summary>
    /// The product shown in the form. It can be a draft not yet in catalog.Products, so lookups
    /// always compare Id instead of the reference.
    /// </summary>
    private Product selected;
    /// <summary>
    /// True while code sets control values itself. TextChanged and SelectionChanged handlers return
    /// early, so those changes are not treated as user edits or navigation.
    /// </summary>
    private bool loading;
    /// <summary>
    /// True when the form holds edits that are not yet saved. LoadProduct clears it and the input
    /// handlers set it.
    /// </summary>
    private bool dirty;
    /// <summary>
    /// Last search text the user was allowed to keep, so the box can be reverted when
    /// ResolveChanges refuses to leave.
    /// </summary>
    private string previousSearch="";
    /// <summary>
    /// Null means the all-products view, filtered by the search box. Otherwise the grid shows
    /// exactly that group's SKUs and ignores the search.
    /// </summary>
    private string activeGroup;
    private List<ProductGroupView> groups=new List<ProductGroupView>();
    /// <summary>
    /// Group names marked on the cards for bulk delete. These are kept apart from
    /// Product.IsChecked, which only drives the averages.
    /// </summary>
    private readonly HashSet<string> markedGroups=new HashSet<string>();
    /// <summary>
    /// The rows currently bound to the grid. SelectAll, the averages and SelectRow work only on
    /// this list.
    /// </summary>
    private List<Product> visible=new List<Product>();

    /// <summary>
    /// Setup order matters: the window and images are loaded before Attach runs, because Attach
    /// reads the images cache, and the inputs are registered before LoadProduct writes to them at
    /// the end.
    /// </summary>
    public AppWindow(Catalog source,string path,CloudClient client=null){
        catalog=source;dataPath=path;cloud=client;
        // Every later Find call depends on element names defined in this embedded XAML.
        using(var stream=Assembly.GetExecutingAssembly().GetManifestResourceStream("MainWindow.xaml")){
            Window=(Window)XamlReader.Load(stream);
        }
        using(var iconStream=Assembly.GetExecutingAssembly().GetManifestResourceStream("app.png")){
            var icon=new BitmapImage();
            icon.BeginInit();
            // OnLoad reads the whole bitmap now, so it stays usable after the using block disposes
            // the stream. Freeze lets it be shared.
            icon.CacheOption=BitmapCacheOption.OnLoad;
            icon.StreamSource=iconStream;
            icon.EndInit();
            icon.Freeze();
            Window.Icon=icon;
        }
        Find<Image>("AppLogo").Source=Window.Icon;
        // Keeps the window and its minimum size inside the work area, with 20 px to spare, so it
        // fits on small screens.
        Window.MinHeight=Math.Min(Window.MinHeight,SystemParameters.WorkArea.Height-20);
        Window.MinWidth=Math.Min(Window.MinWidth,SystemParameters.WorkArea.Width-20);
        Window.MaxWidth=SystemParameters.WorkArea.Width;
        Window.MaxHeight=SystemParameters.WorkArea.Height;
        Window.Height=Math.Min(Window.Height,SystemParameters.WorkArea.Height-20);
        Window.Width=Math.Min(Window.Width,SystemParameters.WorkArea.Width-20);
        grid=Find<DataGrid>("SkuGrid");
        filter=Find<ListBox>("GroupFilter");
        search=Find<TextBox>("Search");

        if(cloud!=null){
            // Routes catalog persistence through the cloud client and shows a wait cursor. The
            // finally resets the cursor even when Save throws, and the exception still reaches the
            // callers' rollback code.
            catalog.Persist=c=>{
                Window.Cursor=Cursors.Wait;
                try{cloud.Save(c);}finally{Window.Cursor=null;}
            };
            Find<StackPanel>("AccountControls").Visibility=Visibility.Visible;
            Text("AccountName",cloud.User.DisplayName);
            Find<TextBlock>("AccountName").ToolTip=cloud.User.Username;
            // Both account actions run ResolveChanges first, so pending edits are saved or
            // knowingly discarded before the dialog opens or the window closes.
            Click("ChangePassword",()=>{if(ResolveChanges())CloudLogin.ChangePassword(Window,cloud);});
            Click("SignOut",()=>{if(ResolveChanges()){SwitchAccount=true;Window.Close();}});
        }
        // An entry that is not valid base64, can't be decoded or is too large is skipped. Products
        // that reference it just get a null thumbnail.
        foreach(var item in catalog.Images){
            try{images.Add(item.Key,DecodeImage(Convert.FromBase64String(item.Value),360));}
            catch(Exception){}
        }
        foreach(var item in catalog.Products)Attach(item);

        foreach(var name in new[]{"GroupName","Name","Price","Cost","PreRefund","HourRefund","PostRefund","Fee","Shop","Port"}){
            var input=Find<TextBox>(name+"Input");
            inputs.Add(name,input);
            // Runs on every keystroke. The timer restarts only when ReadForm yields a valid
            // product, so typing "25.5" restarts it four times and the save fires 800 ms after the
            // last key. While the input is invalid no save is scheduled, and the last saved data
            // stays untouched.
            input.TextChanged+=delegate{
                if(loading)return;
                dirty=true;autosave.Stop();UpdateCalculation();
                string error;
                if(ReadForm(out error)!=null){autosave.Start();Text("Status","等待自动保存…");}else Text("Status","输入尚未完成，保留上次已保存的数据。");
            };
        }
        autosave.Interval=TimeSpan.FromMilliseconds(800);
        // The timer stops itself on its first tick, so each pause in typing causes at most one
        // automatic save.
        autosave.Tick+=delegate{autosave.Stop();SaveSelected(true);};
        Click("CloseWindow",()=>Window.Close());
        Click("MinWindow",()=>Window.WindowState=WindowState.Minimized);
        Click("MaxWindow",()=>Window.WindowState=Window.WindowState==WindowState.Maximized?WindowState.Normal:WindowState.Maximized);
        // The window draws its own title bar. A double-click toggles maximize, and any other left
        // press starts a window drag.
        Find<Grid>("TitleBar").MouseLeftButtonDown+=delegate(object sender,MouseButtonEventArgs e){
            if(e.ClickCount==2)Window.WindowState=Window.WindowState==WindowState.Maximized?WindowState.Normal:WindowState.Maximized;else Window.DragMove();
        };
        Click("SaveSku",()=>SaveSelected(false));
        // Reloads the saved version by Id. For a draft that was never saved the lookup yields
        // null, and the form is cleared.
        Click("Discard",()=>{LoadProduct(selected==null?null:catalog.Products.FirstOrDefault(p=>p.Id==selected.Id));RefreshGrid();});
        Click("AddProduct",()=>NewSku(false));
        Click("AddSku",()=>NewSku(true));
        Click("DeleteSku",()=>DeleteSku());
        Click("DeleteProducts",()=>{
            // The confirmation is passed in as a callback. If the save fails, DeleteMarkedProducts
            // has already put the old list back before the exception arrives here.
            try{DeleteMarkedProducts(message=>MessageBox.Show(Window,message,"删除所选商品",MessageBoxButton.YesNo,MessageBoxImage.Warning,MessageBoxResult.No)==MessageBoxResult.Yes);}
            catch(Exception ex){Text("Status","删除未保存，原商品已保留。");MessageBox.Show(Window,"删除没有保存，原商品已保留。\n"+ex.Message,"删除失败");}
        });
        Click("AllProducts",()=>{if(ResolveChanges())OpenGroup(null);});
        Click("AddImage",()=>AddImage());
        // SelectAll checks only the rows shown in the grid, while ClearChecks unchecks every
        // product in the catalog.
        Click("SelectAll",()=>{foreach(var item in visible)item.IsChecked=true;UpdateMeans();});
        Click("ClearChecks",()=>{foreach(var item in catalog.Products)item.IsChecked=false;UpdateMeans();});
        Click("GroupSelected",()=>GroupSelected());
        Click("Export",()=>Export());
        Click("Help",()=>Help());
        search.TextChanged+=delegate{if(loading)return;
            // When unsaved input can't be resolved, the typed search is undone under loading, so
            // this handler does not run again.
            if(!ResolveChanges()){loading=true;search.Text=previousSearch;loading=false;return;}
            previousSearch=search.Text;
            Find<TextBlock>("SearchHint").Visibility=search.Text.Length==0?Visibility.Visible:Visibility.Collapsed;RebuildFilter();RefreshGrid();};
        filter.SelectionChanged+=delegate{if(loading)return;var item=filter.SelectedItem as ProductGroupView;if(item==null)return;
            // The same revert pattern as the search box: the card of the current activeGroup is
            // selected again without opening anything.
            if(!ResolveChanges()){loading=true;filter.SelectedItem=groups.FirstOrDefault(g=>g.Name==activeGroup);loading=false;return;}
            OpenGroup(item.Name);};
        // A click on the row already selected is ignored, so rebinding the grid after a save
        // doesn't reload the form. A refused change puts the grid selection back on the selected
        // product.
        grid.SelectionChanged+=delegate{if(loading)return;var item=grid.SelectedItem as Product;if(item==null||(selected!=null&&item.Id==selected.Id))return;
            if(!ResolveChanges()){SelectRow();return;}
            LoadProduct(item);SelectRow();};
        // In the all-products view, a double-click opens the group of the selected row.
        grid.MouseDoubleClick+=delegate{if(activeGroup==null&&selected!=null&&ResolveChanges())OpenGroup(selected.GroupName);};
        // Closing is cancelled when unsaved edits can be neither saved nor discarded.
        Window.Closing+=delegate(object sender,CancelEventArgs e){autosave.Stop();if(!ResolveChanges())e.Cancel=true;};
        // First sync: the cards, then the grid, then the first product in the form, then its grid
        // row.
        RebuildFilter();RefreshGrid();LoadProduct(catalog.Products.FirstOrDefault());SelectRow();
        Text("Status",cloud==null?"自动保存已开启 · 点击左侧商品，进入后可添加图片和 SKU":"云端自动保存已开启 · 当前账号："+cloud.User.Username);
    }

    /// <summary>
    /// Returns null when the name is missing or the element is of another type. Callers dereference
    /// the result directly.
    /// </summary>
    private T Find<T>(string name) where T:class{return Window.FindName(name) as T;}
    private void Text(string name,string text){Find<TextBlock>(name).Text=text;}
    private void Click(string name,Action action){Find<Button>(name).Click+=delegate{action();};}
    /// <summary>
    /// Sets the thumbnail from the images cache, or null when the id is unknown. It unsubscribes
    /// before subscribing, so repeated calls on the same product leave exactly one handler.
    /// </summary>
    private void Attach(Product p){ImageSource image;p.Thumbnail=images.TryGetValue(p.ImageId,out image)?image:null;p.PropertyChanged-=CheckedChanged;p.PropertyChanged+=CheckedChanged;}
    /// <summary>
    /// Checkbox changes made under loading, such as the bulk checking in OpenGroup, are ignored
    /// here. Their caller recalculates once instead of once per row.
    /// </summary>
    private void CheckedChanged(object sender,PropertyChangedEventArgs e){if(!loading&&e.PropertyName=="IsChecked")UpdateMeans();}

    /// <summary>
    /// Keeps markedGroups in step with each card's IsMarked and updates the bulk-delete button.
    /// </summary>
    private void GroupMarkedChanged(object sender,PropertyChangedEventArgs e){
        var group=(ProductGroupView)sender;
        if(group.IsMarked)markedGroups.Add(group.Name);else markedGroups.Remove(group.Name);
        UpdateDeleteProducts();
    }

    private void UpdateDeleteProducts(){
        Find<Button>("DeleteProducts").IsEnabled=markedGroups.Count>0;
        Find<Button>("DeleteProducts").Content=markedGroups.Count>0?"删除所选（"+markedGroups.Count+"）":"删除所选商品";
    }

    /// <summary>
    /// Groups every product by GroupName and keeps the groups in which any product matches the
    /// search, sorted in current-culture order. Each call builds fresh card objects, restores
    /// IsMarked from markedGroups, and resets activeGroup if its group no longer exists.
    /// </summary>
    private void RebuildFilter(){
        string query=search.Text.Trim();
        var matchingGroups=catalog.Products.GroupBy(p=>p.GroupName).ToList();
        if(activeGroup!=null && !matchingGroups.Any(g=>g.Key==activeGroup))activeGroup=null;
        // The old cards are unhooked, so stale objects can no longer change markedGroups.
        foreach(var existing in groups)existing.PropertyChanged-=GroupMarkedChanged;
        groups=matchingGroups.Where(g=>g.Any(p=>Matches(p,query))).OrderBy(g=>g.Key,StringComparer.CurrentCulture)
            .Select(g=>new ProductGroupView{Name=g.Key,CountLabel=g.Count()+" 个 SKU",
                Thumbnail=g.Select(p=>p.Thumbnail).FirstOrDefault(i=>i!=null),IsMarked=markedGroups.Contains(g.Key)}).ToList();
        // Marks on groups the search now hides are dropped. With two marked groups, a search that
        // shows only one of them leaves one mark.
        markedGroups.IntersectWith(groups.Select(g=>g.Name));
        foreach(var group in groups)group.PropertyChanged+=GroupMarkedChanged;
        // Setting ItemsSource and the selection under loading keeps the filter handler from
        // calling OpenGroup during the rebuild.
        loading=true;
        filter.ItemsSource=groups;
        filter.SelectedItem=groups.FirstOrDefault(g=>g.Name==activeGroup);
        loading=false;
        if(filter.SelectedItem!=null)filter.ScrollIntoView(filter.SelectedItem);
        Text("LibraryCount",groups.Count.ToString());
        // The product count covers all groups whatever the search, while LibraryCount counts only
        // the cards shown.
        Text("CatalogCount",matchingGroups.Count+" 个商品  /  "+catalog.Products.Count+" 个 SKU");
        UpdateDeleteProducts();
    }

    private static bool Matches(Product p,string query){
        // Case-insensitive substring search over GroupName, Name, Shop and Port joined by spaces,
        // so a query can also span two adjacent fields. An empty query matches every product.
        return query.Length==0 || (p.GroupName+" "+p.Name+" "+p.Shop+" "+p.Port).IndexOf(query,StringComparison.CurrentCultureIgnoreCase)>=0;
    }

    private void RefreshGrid(){
        // Inside a group the search text is ignored. Otherwise every product that matches the
        // trimmed search is shown.
        visible=catalog.Products.Where(p=>activeGroup!=null?p.GroupName==activeGroup:Matches(p,search.Text.Trim())).ToList();
        // While a draft that isn't in the catalog is open in the all-products view, the grid is
        // left empty.
        if(selected!=null && activeGroup==null && !catalog.Products.Any(p=>p.Id==selected.Id))visible.Clear();
        loading=true;grid.ItemsSource=visible;loading=false;SelectRow();
        Text("VisibleCount",visible.Count+" 个 SKU");UpdateMeans();UpdateProductHeader();
    }

    /// <summary>
    /// Callers must run ResolveChanges first, because this method drops selected and reloads the
    /// form. Entering a group checks exactly its SKUs and unchecks all others, and passing null
    /// unchecks everything. This is done under loading, so the averages are computed only once, by
    /// RefreshGrid.
    /// </summary>
    private void OpenGroup(string name){
        activeGroup=name;
        selected=null;
        loading=true;
        foreach(var item in catalog.Products)item.IsChecked=name!=null && item.GroupName==name;
        loading=false;
        RebuildFilter();RefreshGrid();LoadProduct(visible.FirstOrDefault());SelectRow();
        Text("Status",name==null?"查看全部商品 · 点击左侧商品卡片进入详情":"已进入“"+name+"” · 可添加图片、新增 SKU，并计算三项平均 ROI");
    }

    private void UpdateProductHeader(){
        // A draft is a selected product whose Id is not yet in catalog.Products.
        bool draftProduct=selected!=null && !catalog.Products.Any(p=>p.Id==selected.Id);
        string name=activeGroup ?? (selected==null?null:selected.GroupName);
        Text("ProductTitle",activeGroup ?? (draftProduct?"新建商品":"全部商品"));
        Text("ProductSubtitle",draftProduct && activeGroup==null?"添加封面并填写首个 SKU，完成后自动保存"
            :activeGroup==null?"点击左侧商品进入详情，或双击下方 SKU"
            :"商品详情 · "+catalog.Products.Count(p=>p.GroupName==activeGroup)+" 个 SKU · 独立定价与计算");
        // The cover comes from the draft's own thumbnail, or else from the first non-null
        // thumbnail in the active group. The all-products view shows none.
        ImageSource image=draftProduct?selected.Thumbnail
            :activeGroup==null?null:catalog.Products.Where(p=>p.GroupName==name).Select(p=>p.Thumbnail).FirstOrDefault(i=>i!=null);
        Find<Image>("ProductImage").Source=image;
        Find<Button>("AddImage").Content=image==null?"＋ 添加图片":"更换商品图片";
        // An image can be added only inside a group or for a draft; AddSku needs an open group.
        Find<Button>("AddImage").IsEnabled=activeGroup!=null || draftProduct;
        Find<Button>("AddImage").ToolTip=string.IsNullOrEmpty(name)?"添加商品封面":"为“"+name+"”的全部 SKU 设置图片";
        Find<Button>("AddSku").IsEnabled=activeGroup!=null;
    }

    /// <summary>
    /// Reads only the first frame's header, through DelayCreation, to check the size before the
    /// full decode. It rejects images with zero dimensions or over 80,000,000 pixels, then decodes
    /// scaled so the longer side is at most limit and never enlarged. Example: 4000×3000 with limit
    /// 360 sets DecodePixelWidth to 360, and the height follows in proportion. The long types keep
    /// width*height from overflowing int.
    /// </summary>
    private static BitmapImage DecodeImage(byte[] bytes,int limit){
        using(var memory=new MemoryStream(bytes)){
            var size=BitmapDecoder.Create(memory,BitmapCreateOptions.DelayCreation,BitmapCacheOption.Default).Frames[0];
            long width=size.PixelWidth,height=size.PixelHeight;
            if(width*height>80000000L || width<1 || height<1)throw new InvalidDataException("图片尺寸过大，请选择较小的图片。");
            // The header probe moved the stream forward, so it is rewound before the real decode.
            memory.Position=0;
            var image=new BitmapImage();
            image.BeginInit();
            // OnLoad finishes decoding inside EndInit, before the using block disposes the memory
            // stream.
            image.CacheOption=BitmapCacheOption.OnLoad;
            image.StreamSource=memory;
            if(width>=height)image.DecodePixelWidth=Math.Min(limit,(int)width);else image.DecodePixelHeight=Math.Min(limit,(int)height);
            image.EndInit();
            image.Freeze();
            return image;
        }
    }

    /// <summary>
    /// The timer is stopped while the modal dialog is open. The finally restarts it only if the
    /// form is still dirty and valid, so pending edits are still saved after a failed or cancelled
    /// pick.
    /// </summary>
    private void AddImage(){
        autosave.Stop();
        var dialog=new OpenFileDialog{Title="选择商品图片",Filter="商品图片 (*.png;*.jpg;*.jpeg;*.bmp)|*.png;*.jpg;*.jpeg;*.bmp",CheckFileExists=true,Multiselect=false};
        try{if(dialog.ShowDialog(Window)==true)SetProductImage(dialog.FileName);}
        catch(Exception ex){MessageBox.Show(Window,"图片未添加，原图片保留。\n"+ex.Message,"添加图片失败");}
        finally{string ignored;if(dirty && ReadForm(out ignored)!=null)autosave.Start();}
    }

    /// <summary>
    /// Rejects files over 12 MiB, decodes them to at most 768 px on the longer side and stores the
    /// result as PNG. For a saved group, every SKU in it gets the new ImageId before the save; if
    /// the save throws, the old ids come back and the new image is removed unless it already
    /// existed. For a draft nothing is persisted yet, and the id travels with the draft until its
    /// first save.
    /// </summary>
    private void SetProductImage(string path){
        if(selected==null && activeGroup==null)return;
        if(new FileInfo(path).Length>12582912L)throw new InvalidDataException("请选择不超过 12 MB 的图片。");
        BitmapImage image=DecodeImage(File.ReadAllBytes(path),768);
        byte[] bytes;
        using(var memory=new MemoryStream()){
            new PngBitmapEncoder{Frames={BitmapFrame.Create(image)}}.Save(memory);
            bytes=memory.ToArray();
        }
        string id;
        // The id comes from the SHA-256 of the PNG bytes as hex without dashes, so identical
        // images share one id and one stored entry.
        using(var sha=SHA256.Create())id="photo-"+BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-","");
        // Decides whether a rollback may remove the image: an image that already existed may be
        // used by other products.
        bool hadImage=catalog.Images.ContainsKey(id);
        catalog.Images[id]=Convert.ToBase64String(bytes);
        images[id]=image;
        string group=activeGroup ?? selected.GroupName;
        // A brand-new draft outside any group has no saved SKUs to update.
        bool newDraft=activeGroup==null && !catalog.Products.Any(p=>p.Id==selected.Id);
        List<Product> affected=newDraft?new List<Product>():catalog.Products.Where(p=>p.GroupName==group).ToList();
        var oldImages=affected.ToDictionary(p=>p.Id,p=>p.ImageId);
        foreach(var product in affected)product.ImageId=id;
        try{
            // With no affected products nothing changed on disk, so the save is skipped.
            if(affected.Count>0)catalog.Save(dataPath);
        }catch{
            foreach(var product in affected)product.ImageId=oldImages[product.Id];
            if(!hadImage){catalog.Images.Remove(id);images.Remove(id);}
            throw;
        }
        // Thumbnails are refreshed only after a successful save, so a failure leaves the displayed
        // covers as they were.
        foreach(var product in affected)Attach(product);
        // The draft is not in affected, so it is updated here, and dirty is set so its cover is
        // saved together with the first SKU.
        if(selected!=null && (newDraft || selected.GroupName==group)){selected.ImageId=id;Attach(selected);}
        if(newDraft)dirty=true;
        RebuildFilter();RefreshGrid();UpdateCalculation();
        Text("Status",newDraft?"图片已添加 · 完成首个 SKU 的名称、售价和成本后一起保存":"商品图片已自动保存 · 该商品的全部 SKU 共用此封面");
    }

    /// <summary>
    /// Finds the grid row by Id, because selected may be a different instance from the bound row.
    /// loading keeps the grid handler from treating this as a click.
    /// </summary>
    private void SelectRow(){loading=true;grid.SelectedItem=selected==null?null:visible.FirstOrDefault(p=>p.Id==selected.Id);loading=false;}

    /// <summary>
    /// Fills the form from p and clears dirty, so any unsaved text is lost; callers resolve changes
    /// first. A Price of 0 is shown blank, so a new SKU must have its price typed in before it
    /// parses. Rates stored as fractions are shown ×100 with invariant G15, for example 0.1 becomes
    /// "10".
    /// </summary>
    private void LoadProduct(Product p){
        autosave.Stop();
        selected=p;dirty=false;loading=true;
        foreach(var item in inputs.Values){item.IsEnabled=p!=null;item.Text="";}
        if(p!=null){
            inputs["GroupName"].Text=p.GroupName;inputs["Name"].Text=p.Name;
            inputs["Shop"].Text=p.Shop;inputs["Port"].Text=p.Port;
            inputs["Price"].Text=p.Price==0?"":p.Price.ToString("G15",CultureInfo.InvariantCulture);
            inputs["Cost"].Text=p.Cost.ToString("G15",CultureInfo.InvariantCulture);
            foreach(var pair in new[]{
                new KeyValuePair<string,double>("PreRefund",p.PreRefund),
                new KeyValuePair<string,double>("HourRefund",p.HourRefund),
                new KeyValuePair<string,double>("PostRefund",p.PostRefund),
                new KeyValuePair<string,double>("Fee",p.Fee)})
                inputs[pair.Key].Text=(pair.Value*100).ToString("G15",CultureInfo.InvariantCulture);
        }
        // A positive SourceRow is shown as a row reference; any other value marks the SKU as
        // created in the app.
        Text("SourceInfo",p==null?"选择一个 SKU 查看详情":p.SourceRow>0?"原表第 "+p.SourceRow+" 行":"自建 SKU");
        Find<TextBox>("Notes").Text=p==null||p.Notes.Length==0?"没有原表辅助备注。":"原表辅助试算快照，不随参数更新：\r\n"+p.Notes;
        // loading is cleared before the recalculation, because UpdateCalculation and the handlers
        // it triggers must run normally.
        loading=false;UpdateCalculation();UpdateProductHeader();
    }

    /// <summary>
    /// Builds a copy of selected from the form and never changes selected or the catalog. It
    /// returns null with a message at the first field that fails. Numbers are parsed with invariant
    /// culture allowing only a sign and a decimal point, so blanks, thousands separators and
    /// exponents fail. From Cost onward, one trailing % or ％ is stripped and the value divided by
    /// 100: "10%" becomes 0.1. Product.Validate makes the final decision.
    /// </summary>
    private Product ReadForm(out string error){
        error=null;
        if(selected==null){error="选择 SKU，或新增商品。";return null;}
        var product=selected.Copy();
        product.GroupName=inputs["GroupName"].Text.Trim();
        product.Name=inputs["Name"].Text.Trim();
        product.Shop=inputs["Shop"].Text.Trim();product.Port=inputs["Port"].Text.Trim();
        string[] rawNames={"Price","Cost","PreRefund","HourRefund","PostRefund","Fee"};
        string[] labels={"售价","货运成本","售前退货","1小时内退款","售后退货","扣点加扣税"};
        var numbers=new double[6];
        for(int i=0;i<rawNames.Length;i++){
            string raw=inputs[rawNames[i]].Text.Trim();if(i>=2)raw=raw.TrimEnd('%','％').Trim();
            if(!double.TryParse(raw,NumberStyles.AllowLeadingSign|NumberStyles.AllowDecimalPoint,
                CultureInfo.InvariantCulture,out numbers[i])){error="请填写有效的“"+labels[i]+"”。";return null;}
        }
        product.Price=numbers[0];product.Cost=numbers[1];
        product.PreRefund=numbers[2]/100;product.HourRefund=numbers[3]/100;
        product.PostRefund=numbers[4]/100;product.Fee=numbers[5]/100;
        error=product.Validate();
        return error==null?product:null;
    }

    /// <summary>
    /// SaveSku is enabled only for dirty, valid input. When Contribution is not positive, the first
    /// three results show a message in place of numbers, while Margin is still shown as a
    /// percentage. The note turns red for invalid input on a selected product or a non-positive
    /// contribution.
    /// </summary>
    private void UpdateCalculation(){
        string error;
        Product preview=ReadForm(out error);
        Find<Button>("SaveSku").IsEnabled=dirty && preview!=null;
        Find<Button>("SaveSku").Content=dirty?"等待自动保存…":"自动保存已开启";
        string[] names={"ResultBreak","ResultBid","ResultNet","ResultMargin"};
        if(preview==null){
            foreach(var name in names)Text(name,"—");
            Text("InputNote",error);
        }else{
            var values=new[]{preview.BreakEven,preview.Bid,preview.NetBid,preview.Margin};
            for(int i=0;i<names.Length;i++){
                Text(names[i],i<3 && preview.Contribution<=0?"无法保本":values[i].ToString(i<3?"N4":"P2"));
            }
            Text("InputNote",preview.Contribution<=0?"扣除退货、平台费用和成本后余额不大于 0，当前 SKU 无法保本。":"出价系数 0.8 · 毛利扣减比例 17%\n比例填 10 表示 10%，沿用原表计算口径。");
        }
        Find<TextBlock>("InputNote").Foreground=new SolidColorBrush(preview==null&&selected!=null || preview!=null&&preview.Contribution<=0
            ?Color.FromRgb(200,66,59):Color.FromRgb(146,146,151));
        UpdateMeans();
    }

    /// <summary>
    /// Puts the unsaved form version in place of the selected checked row, so the averages follow
    /// edits before they are saved. A null entry there means that input is invalid.
    /// </summary>
    private List<Product> EffectiveChecked(){
        string error; Product draft=dirty?ReadForm(out error):null;
        return visible.Where(p=>p.IsChecked).Select(p=>dirty && selected!=null && p.Id==selected.Id?draft:p).ToList();
    }

    /// <summary>
    /// Any InvalidOperationException, the one thrown here for unfinished input or one from
    /// Catalog.Averages, shows dashes with the exception message. The tooltip repeats the note,
    /// because long messages may be cut off on screen.
    /// </summary>
    private void UpdateMeans(){
        var checkedRows=EffectiveChecked();
        Text("MeanCount","已勾选 "+checkedRows.Count+" 个 SKU");
        try{
            if(checkedRows.Any(p=>p==null))throw new InvalidOperationException("勾选的 SKU 参数未完成，暂不计算平均值。");
            var values=Catalog.Averages(checkedRows);
            Text("MeanBreak",values[0].ToString("N4"));Text("MeanBid",values[1].ToString("N4"));Text("MeanNet",values[2].ToString("N4"));
            Text("MeanNote","算术平均 · 每个 SKU 权重相同"+(dirty && selected!=null && checkedRows.Any(p=>p.Id==selected.Id)?" · 包含待保存修改":""));
        }catch(InvalidOperationException ex){
            Text("MeanBreak","—");Text("MeanBid","—");Text("MeanNet","—");Text("MeanNote",ex.Message);
        }
        Find<TextBlock>("MeanNote").ToolTip=Find<TextBlock>("MeanNote").Text;
    }

    /// <summary>
    /// Returns true when nothing is pending. The product replaces its saved entry at the same
    /// index, or a new draft is appended. If the save throws, the exact previous entry is put back
    /// and the form text is kept. Automatic saves show no dialogs. On success the old instance is
    /// unhooked, and the saved copy becomes selected.
    /// </summary>
    private bool SaveSelected(bool automatic){
        autosave.Stop();
        if(!dirty)return true;
        string error;
        var product=ReadForm(out error);
        if(product==null){if(!automatic){MessageBox.Show(Window,error,"输入尚未完成");}return false;}
        int index=catalog.Products.FindIndex(p=>p.Id==product.Id);
        Product old=index<0?null:catalog.Products[index];
        if(index<0)catalog.Products.Add(product);else catalog.Products[index]=product;
        try{catalog.Save(dataPath);}
        catch(Exception ex){
            if(index<0)catalog.Products.Remove(product);else catalog.Products[index]=old;
            Text("Status","自动保存失败，修改仍在输入框内。"+ex.Message);
            Find<Button>("SaveSku").Content="重试保存";
            if(!automatic){MessageBox.Show(Window,"未能保存："+ex.Message,"保存失败");}
            return false;
        }
        if(old!=null)old.PropertyChanged-=CheckedChanged;
        Attach(product);
        selected=product;dirty=false;
        // Follows a renamed group, and opens the group of a newly added product, so the product
        // stays on screen after saving.
        if(activeGroup!=null || index<0)activeGroup=product.GroupName;
        // A new product may not match the current search, so the search is cleared quietly under
        // loading.
        if(index<0){loading=true;search.Clear();previousSearch="";Find<TextBlock>("SearchHint").Visibility=Visibility.Visible;loading=false;}
        RebuildFilter();RefreshGrid();UpdateCalculation();
        Text("Status","已自动保存  "+DateTime.Now.ToString("HH:mm:ss")+"  ·  "+product.GroupName+" / "+product.Name);
        return true;
    }

    /// <summary>
    /// Returns true when the caller may go on. Valid input is saved; in local mode a failed save
    /// blocks navigation, while in cloud mode the user may discard. Invalid input can only be
    /// discarded after a prompt, which reloads the saved version or clears the form for a draft.
    /// </summary>
    private bool ResolveChanges(){
        autosave.Stop();
        if(!dirty)return true;
        string error;
        if(ReadForm(out error)!=null){
            if(SaveSelected(false))return true;
            if(cloud==null || MessageBox.Show(Window,"云端保存未完成。是否放弃本次未保存的输入？\n选择“否”可返回重试保存或导出备份。","保留未保存输入",
                MessageBoxButton.YesNo,MessageBoxImage.Warning,MessageBoxResult.No)!=MessageBoxResult.Yes)return false;
            LoadProduct(selected==null?null:catalog.Products.FirstOrDefault(p=>p.Id==selected.Id));
            return true;
        }
        if(MessageBox.Show(Window,error+"\n当前输入无法自动保存。是否放弃未完成的输入？","输入尚未完成",
            MessageBoxButton.YesNo,MessageBoxImage.Question)!=MessageBoxResult.Yes)return false;
        LoadProduct(selected==null?null:catalog.Products.FirstOrDefault(p=>p.Id==selected.Id));
        return true;
    }

    /// <summary>
    /// A new SKU in the open group copies the shop, port and rates of the group's first SKU and
    /// takes its first non-empty ImageId. It starts checked, so it counts toward the averages. A
    /// new product leaves the group view and unchecks everything. dirty is set after LoadProduct,
    /// so even an untouched draft goes through ResolveChanges when the user leaves.
    /// </summary>
    private void NewSku(bool sameProduct){
        if(!ResolveChanges())return;
        if(sameProduct && activeGroup==null)return;
        var product=new Product{Id=Guid.NewGuid().ToString("N")};
        var same=sameProduct?catalog.Products.FirstOrDefault(p=>p.GroupName==activeGroup):null;
        if(same!=null){
            product.GroupName=activeGroup;
            // FirstOrDefault gives null when no SKU in the group has an image, and the empty
            // string stands in for it.
            product.ImageId=catalog.Products.Where(p=>p.GroupName==activeGroup).Select(p=>p.ImageId).Where(i=>i.Length>0).FirstOrDefault()??"";
            product.Shop=same.Shop;product.Port=same.Port;product.IsChecked=true;
            product.PreRefund=same.PreRefund;product.PostRefund=same.PostRefund;
            product.HourRefund=same.HourRefund;product.Fee=same.Fee;
        }
        if(!sameProduct){
            activeGroup=null;
            loading=true;
            foreach(var item in catalog.Products)item.IsChecked=false;
            loading=false;
        }
        Attach(product);
        LoadProduct(product);
        dirty=true;
        RebuildFilter();RefreshGrid();UpdateCalculation();
        // Focus goes to Name when the group is already known, otherwise to GroupName.
        inputs[sameProduct && product.GroupName.Length>0?"Name":"GroupName"].Focus();
        Text("Status","填写商品、SKU、售价和成本后会自动保存。");
    }

    /// <summary>
    /// A draft not yet in the catalog is dropped without a prompt. Deleting a saved SKU does not
    /// call ResolveChanges, so unsaved edits to the form are lost with it. On a failed save the
    /// product goes back at its original index.
    /// </summary>
    private void DeleteSku(){
        autosave.Stop();
        if(selected==null)return;
        var product=catalog.Products.FirstOrDefault(p=>p.Id==selected.Id);
        if(product==null){LoadProduct(null);RefreshGrid();return;}
        if(MessageBox.Show(Window,"删除 SKU“"+product.Name+"”？","删除 SKU",MessageBoxButton.YesNo,MessageBoxImage.Question)!=MessageBoxResult.Yes){
            // Cancelling resumes the automatic save that was stopped at entry.
            if(dirty)autosave.Start();return;
        }
        int index=catalog.Products.IndexOf(product);
        catalog.Products.Remove(product);
        try{catalog.Save(dataPath);}
        catch(Exception ex){catalog.Products.Insert(index,product);MessageBox.Show(Window,"删除没有保存："+ex.Message);return;}
        product.PropertyChanged-=CheckedChanged;
        // LoadProduct(null) clears selected before the views are rebuilt, so RefreshGrid doesn't
        // try to keep the deleted row. The first visible SKU is then loaded.
        LoadProduct(null);RebuildFilter();RefreshGrid();
        LoadProduct(visible.FirstOrDefault());SelectRow();Text("Status","已删除 SKU，并自动保存。");
    }

    /// <summary>
    /// The confirmation is passed in so callers can supply the answer. Returns false when nothing
    /// is marked, changes can't be resolved, no product matches or the user declines. Save
    /// exceptions are thrown again after the list is restored.
    /// </summary>
    private bool DeleteMarkedProducts(Func<string,bool> confirm){
        if(markedGroups.Count==0 || !ResolveChanges())return false;
        var names=new HashSet<string>(markedGroups);
        var removed=catalog.Products.Where(p=>names.Contains(p.GroupName)).ToList();
        if(removed.Count==0)return false;
        string message="删除已勾选的 "+names.Count+" 个商品及其全部 "+removed.Count+" 个 SKU？\n\n"
            +string.Join("\n",names.Take(6))+(names.Count>6?"\n…":"")+"\n\n确认后立即保存。";
        if(!confirm(message))return false;
        var previous=catalog.Products;
        // A new filtered list replaces the old one instead of removing items in place, so rolling
        // back is just reassigning the previous reference.
        catalog.Products=previous.Where(p=>!names.Contains(p.GroupName)).ToList();
        try{catalog.Save(dataPath);}catch{catalog.Products=previous;throw;}
        foreach(var product in removed)product.PropertyChanged-=CheckedChanged;
        if(selected!=null && names.Contains(selected.GroupName))selected=null;
        if(activeGroup!=null && names.Contains(activeGroup))activeGroup=null;
        markedGroups.ExceptWith(names);
        RebuildFilter();RefreshGrid();
        // Keeps the current product if it is still shown, otherwise loads the first visible one,
        // or none when the catalog is empty.
        LoadProduct(selected==null || !visible.Any(p=>p.Id==selected.Id)?visible.FirstOrDefault():selected);SelectRow();
        Text("Status","已删除 "+names.Count+" 个商品及 "+removed.Count+" 个 SKU，并自动保存。");
        return true;
    }

    /// <summary>
    /// Asks for a target name in a modal dialog whose editable combo lists the existing group
    /// names. OK closes it only for a non-blank name. The checked visible rows are renamed and
    /// saved; if the save fails their old names are restored, and on success the target group
    /// opens.
    /// </summary>
    private void GroupSelected(){
        if(!ResolveChanges())return;
        var checkedRows=visible.Where(p=>p.IsChecked).ToList();
        if(checkedRows.Count==0){MessageBox.Show(Window,"先勾选要归入同一商品的 SKU。","SKU 归组");return;}
        var dialog=new Window{Owner=Window,Title="SKU 归组",Width=430,Height=240,WindowStartupLocation=WindowStartupLocation.CenterOwner,
            ResizeMode=ResizeMode.NoResize,Background=new SolidColorBrush(Color.FromRgb(245,245,247)),FontFamily=Window.FontFamily};
        var panel=new StackPanel{Margin=new Thickness(24)};
        dialog.Content=panel;
        panel.Children.Add(new TextBlock{Text="将 "+checkedRows.Count+" 个 SKU 归入同一商品",FontSize=16,FontWeight=FontWeights.SemiBold,Margin=new Thickness(0,0,0,20)});
        var name=new ComboBox{IsEditable=true,ItemsSource=catalog.Products.Select(p=>p.GroupName).Distinct().ToList(),Text=checkedRows[0].GroupName,Height=34};
        panel.Children.Add(name);
        var save=new Button{Content="确定并保存",Margin=new Thickness(0,18,0,0),Padding=new Thickness(14,8,14,8),IsDefault=true};
        panel.Children.Add(save);
        // Leaving DialogResult unset keeps the dialog open, so a blank name can't be confirmed.
        save.Click+=delegate{if(!string.IsNullOrWhiteSpace(name.Text)){dialog.DialogResult=true;}};
        if(dialog.ShowDialog()!=true)return;
        var old=checkedRows.ToDictionary(p=>p.Id,p=>p.GroupName);
        foreach(var row in checkedRows)row.GroupName=name.Text.Trim();
        try{catalog.Save(dataPath);}catch(Exception ex){foreach(var row in checkedRows)row.GroupName=old[row.Id];MessageBox.Show(Window,"归组未保存："+ex.Message);return;}
        OpenGroup(name.Text.Trim());
        Text("Status","已将 "+checkedRows.Count+" 个 SKU 归入“"+name.Text.Trim()+"”，并自动保存。");
    }

    /// <summary>
    /// In local mode changes are resolved, which saves them, before export. In cloud mode valid
    /// unsaved input is exported in place of its saved row, or appended for a draft, so a backup
    /// works while the cloud save is failing.
    /// </summary>
    private void Export(){
        var rows=visible.ToList();
        if(cloud==null){
            if(!ResolveChanges())return;
            // ResolveChanges may have rebuilt visible, so the rows are read again.
            rows=visible.ToList();
        }else if(dirty){
            string exportError;Product draft=ReadForm(out exportError);
            if(draft==null){MessageBox.Show(Window,exportError+"\n请先完成输入，再导出备份。","无法导出");return;}
            int draftIndex=rows.FindIndex(p=>p.Id==draft.Id);
            if(draftIndex<0)rows.Add(draft);else rows[draftIndex]=draft;
        }
        var dialog=new SaveFileDialog{Filter="Excel 工作簿 (*.xlsx)|*.xlsx|CSV 明细 (*.csv)|*.csv",FileName="ROI商品与SKU.xlsx",AddExtension=true,OverwritePrompt=true};
        if(dialog.ShowDialog(Window)!=true)return;
        try{
            // A .csv extension, in any letter case, selects the CSV export; any other name is
            // written as an Excel workbook.
            if(Path.GetExtension(dialog.FileName).Equals(".csv",StringComparison.OrdinalIgnoreCase))Catalog.Export(dialog.FileName,rows);
            else ExcelExport.Write(dialog.FileName,rows);
            Text("Status","已导出 "+rows.Count+" 个 SKU。"+(cloud!=null && dirty?"已包含当前输入；云端保存仍需重试。":"Excel 文件同时包含勾选 SKU 的三项平均 ROI。"));
        }catch(Exception ex){MessageBox.Show(Window,"导出失败："+ex.Message,"导出失败");}
    }

    private void Help(){
        // Cloud mode shows account-specific help and returns; local help includes the data file
        // path.
        if(cloud!=null){MessageBox.Show(Window,"当前账号："+cloud.User.Username+"\n\n商品和图片保存在服务器，并与其他账号隔离。有效输入停止 0.8 秒后自动保存，成功后显示保存时间。\n\n网络失败时保留当前输入，可重试或导出备份；提示版本冲突时请先导出当前输入，再退出账号重新登录。\n\n点击左侧商品可添加图片和 SKU；勾选商品可批量删除。中间勾选 SKU 用于计算三项 ROI 算术平均。\n\n右上角可修改密码或退出账号，忘记密码请联系管理员。","账号版使用说明");return;}
        MessageBox.Show(Window,"点击左侧商品卡片进入商品，在中间点击“新增 SKU”直接添加规格；每个 SKU 独立计算三项 ROI。\n\n点击“添加图片”或“更换商品图片”选择本地 PNG、JPG、BMP；同一商品的全部 SKU 共用封面。图片缩小后随数据保存，原图片移动后仍可显示。\n\n进入商品会自动勾选全部 SKU，也可手动勾选。三项 ROI 均按算术平均计算。包含无法保本项时，平均值提示不可用。\n\n“新增商品”建立商品及第一个 SKU。“归组”将勾选项归入同一商品；也可修改右侧“所属商品”。\n\n有效输入停止 0.8 秒后自动保存，输入未完成时保留上次有效数据。Excel 导出当前列表及勾选 SKU 的平均 ROI。\n\n出价系数 0.8，毛利扣减比例 17%，沿用原表。\n\n数据位置：\n"+dataPath+"\n关闭软件后复制该文件及 .bak 文件即可备份。","使用说明");
    }

    /// <summary>
    /// Drives the window on known seed data by setting input text and raising button clicks, so the
    /// real handlers run. Pump(1100) outlasts the 800 ms autosave delay, and results are checked
    /// against the catalog reloaded from disk. Saves are forced to fail by opening the data file
    /// with read-only sharing while a save runs. The method ends by restoring the seed data, taking
    /// screenshots and writing an export.
    /// </summary>
    public void SmokeTest(string directory){
        Check(Window.Icon!=null,"程序窗口图标未加载");
        CheckResizeEdges();
        search.Text="水杯";
        Check(grid.Items.Count==catalog.Products.Count(p=>(p.GroupName+p.Name).Contains("水杯")),"搜索失败");
        search.Clear();
        filter.SelectedItem=groups.Single(g=>g.Name=="不锈钢水杯");
        Check(visible.Count==2 && visible.All(p=>p.IsChecked),"商品卡片未打开并全选SKU");
        Check(activeGroup=="不锈钢水杯" && Find<Button>("AddSku").IsEnabled,"进入商品后无法添加SKU");
        var beforeMean=Catalog.Averages(visible);
        Check(Find<TextBlock>("MeanNet").Text==beforeMean[2].ToString("N4"),"三项平均未展示");
        inputs["Price"].Text="";
        Check(Find<TextBlock>("MeanNet").Text=="—" && !Find<Button>("SaveSku").IsEnabled,"空输入未阻止平均或保存");
        inputs["Price"].Text="25.5";
        Pump(1100);
        Check(!dirty && Catalog.Load(dataPath).Products.Single(p=>p.Id==selected.Id).Price==25.5,"自动保存/重新读取失败");
        Check(inputs["Price"].Text=="25.5","自动保存改变正在编辑的文字");
        string image=Path.Combine(directory,"upload.png");
        using(var source=Assembly.GetExecutingAssembly().GetManifestResourceStream("app.png"))
        using(var output=File.Create(image))source.CopyTo(output);
        SetProductImage(image);File.Delete(image);
        var coverId=selected.ImageId;
        var loadedImage=Catalog.Load(dataPath);
        Check(loadedImage.Products.Where(p=>p.GroupName==activeGroup).All(p=>p.ImageId==coverId) && loadedImage.Images.ContainsKey(coverId),"商品封面未保存到全部SKU");
        Check(DecodeImage(Convert.FromBase64String(loadedImage.Images[coverId]),768).PixelWidth<=768,"图片压缩/脱离原文件读取失败");
        Find<Button>("AddSku").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Check(selected.GroupName=="不锈钢水杯" && selected.ImageId==coverId,"商品内新增SKU未沿用所属商品或封面");
        inputs["Name"].Text="测试SKU";inputs["Price"].Text="30";inputs["Cost"].Text="8";
        Pump(1100);
        Check(catalog.Products.Count==265 && catalog.Products.Count(p=>p.GroupName=="不锈钢水杯")==3,"新增SKU未归组或保存");
        Check(activeGroup=="不锈钢水杯" && visible.Count==3 && visible.All(p=>p.IsChecked),"新增SKU后未留在商品内或未纳入平均");
        File.WriteAllText(image,"not an image");
        bool rejected=false;
        try{SetProductImage(image);}catch(Exception){rejected=true;}
        Check(rejected && selected.ImageId==coverId,"非法图片改变原封面");
        File.WriteAllBytes(image,Convert.FromBase64String(Catalog.Seed().Images.Values.First()));
        bool lockedSaveRejected=false;
        // While this handle holds the file with read-only sharing, the save inside SetProductImage
        // must throw IOException and roll back.
        using(var locked=File.Open(dataPath,FileMode.Open,FileAccess.Read,FileShare.Read)){
            try{SetProductImage(image);}catch(IOException){lockedSaveRejected=true;}
        }
        Check(lockedSaveRejected && visible.All(p=>p.ImageId==coverId) && Catalog.Load(dataPath).Products.Single(p=>p.Id==selected.Id).ImageId==coverId,"图片保存失败后未恢复原封面");
        SetProductImage(image);
        string previousImage=selected.ImageId;
        Check(previousImage!=coverId && !Catalog.Load(dataPath).Images.ContainsKey(coverId),"更换图片未保存或孤立旧图片未清理");
        Find<Button>("AddProduct").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        SetProductImage(image);File.Delete(image);
        Check(Find<Image>("ProductImage").Source!=null && dirty,"新商品草稿不能先添加图片");
        inputs["GroupName"].Text="图片测试商品";
        inputs["Name"].Text="标准款";inputs["Price"].Text="45";inputs["Cost"].Text="8";
        Pump(1100);
        Check(catalog.Products.Count==266 && activeGroup=="图片测试商品" && selected.ImageId==previousImage,"带封面新商品未自动保存并进入商品");
        var reopened=new AppWindow(Catalog.Load(dataPath),dataPath);
        reopened.OpenGroup("图片测试商品");
        Check(reopened.Find<Image>("ProductImage").Source!=null && reopened.groups.Single(g=>g.Name=="图片测试商品").Thumbnail!=null,"重开后商品封面未加载");
        reopened.Window.Close();
        NewSku(false);DeleteSku();
        Check(visible.Count==catalog.Products.Count && !dirty,"删除未保存商品草稿后列表未恢复");
        Check(!Find<Button>("DeleteProducts").IsEnabled,"未勾选商品时删除按钮未禁用");
        OpenGroup("不锈钢水杯");
        string skuMean=Find<TextBlock>("MeanNet").Text;
        var markedCard=groups.Single(g=>g.Name=="图片测试商品");
        filter.ScrollIntoView(markedCard);
        Window.UpdateLayout();
        var checkBox=VisualChild<CheckBox>(filter.ItemContainerGenerator.ContainerFromItem(markedCard));
        Check(checkBox!=null,"商品卡片缺少勾选框");
        // Calls the protected CheckBox.OnClick through reflection to act like a user click, so the
        // card's IsMarked binding and GroupMarkedChanged are exercised.
        typeof(CheckBox).GetMethod("OnClick",BindingFlags.Instance|BindingFlags.NonPublic).Invoke(checkBox,null);
        Check(markedGroups.Contains(markedCard.Name) && Find<Button>("DeleteProducts").IsEnabled
            && activeGroup=="不锈钢水杯" && Find<TextBlock>("MeanNet").Text==skuMean,"商品勾选绑定失败或改变SKU平均选择");
        groups.Single(g=>g.Name=="不锈钢水杯").IsMarked=true;
        RebuildFilter();
        Check(markedGroups.Count==2 && groups.Count(g=>g.IsMarked)==2,"刷新后商品勾选丢失");
        search.Text="水杯";
        Check(markedGroups.SetEquals(new[]{"不锈钢水杯"}),"搜索后隐藏商品仍被勾选");
        search.Clear();
        groups.Single(g=>g.Name=="图片测试商品").IsMarked=true;
        var previousProducts=catalog.Products;
        byte[] preservedData=File.ReadAllBytes(dataPath);
        // A confirmation that answers false must leave the list reference, the file bytes and the
        // marks unchanged.
        Check(!DeleteMarkedProducts(message=>{
            Check(message.Contains("2 个商品") && message.Contains("4 个 SKU"),"删除确认未准确说明范围");
            return false;
        }),"取消删除未生效");
        Check(ReferenceEquals(catalog.Products,previousProducts) && File.ReadAllBytes(dataPath).SequenceEqual(preservedData) && markedGroups.Count==2,"取消删除改变数据或勾选");
        bool savedFailureRejected=false;
        using(var locked=File.Open(dataPath,FileMode.Open,FileAccess.Read,FileShare.Read)){
            try{DeleteMarkedProducts(message=>true);}catch(IOException){savedFailureRejected=true;}
        }
        Check(savedFailureRejected && ReferenceEquals(catalog.Products,previousProducts) && File.ReadAllBytes(dataPath).SequenceEqual(preservedData) && markedGroups.Count==2,"删除保存失败后未恢复数据及勾选");
        var removedIds=previousProducts.Where(p=>markedGroups.Contains(p.GroupName)).Select(p=>p.Id).ToList();
        Check(DeleteMarkedProducts(message=>true),"批量删除未完成");
        var loadedAfterDelete=Catalog.Load(dataPath);
        Check(loadedAfterDelete.Products.Count==262 && !loadedAfterDelete.Products.Any(p=>removedIds.Contains(p.Id))
            && catalog.Products.Count==262 && activeGroup==null && !dirty,"商品及全部SKU未删除或当前详情未刷新");
        Check(Catalog.Load(dataPath+".bak").Products.Count==266 && markedGroups.Count==0 && !Find<Button>("DeleteProducts").IsEnabled,"删除前备份或勾选清理失败");
        foreach(var group in groups)group.IsMarked=true;
        Check(DeleteMarkedProducts(message=>true) && Catalog.Load(dataPath).Products.Count==0
            && visible.Count==0 && selected==null && groups.Count==0,"删除最后商品后空列表或重新读取失败");
        // Puts the seed data back without saving, unhooking old products first so no handlers are
        // left on them.
        foreach(var product in catalog.Products)product.PropertyChanged-=CheckedChanged;
        catalog.Products=Catalog.Seed().Products;
        foreach(var product in catalog.Products)Attach(product);
        selected=null;dirty=false;activeGroup=null;RebuildFilter();RefreshGrid();OpenGroup(null);search.Text="";
        var withImage=catalog.Products.First(p=>p.Thumbnail!=null && catalog.Products.Count(x=>x.GroupName==p.GroupName)>1);
        filter.SelectedItem=groups.Single(g=>g.Name==withImage.GroupName);
        filter.ScrollIntoView(filter.SelectedItem);
        Text("Status","自动保存已开启 · 数据保存在本机 · 已选择商品的全部 SKU 计算三项平均 ROI");
        Window.UpdateLayout();Pump(60);
        Capture(directory,"preview-images.png");
        double normalWidth=Window.Width,normalHeight=Window.Height;
        Window.Width=Window.MinWidth;Window.Height=Window.MinHeight;Window.UpdateLayout();Pump(60);
        Capture(directory,"preview-small.png");
        Window.Width=normalWidth;Window.Height=normalHeight;
        OpenGroup(null);search.Clear();
        {int imageIndex=visible.FindIndex(p=>p.Thumbnail!=null);if(imageIndex>=0){LoadProduct(visible[imageIndex]);SelectRow();grid.ScrollIntoView(selected);}}
        Window.UpdateLayout();Pump(60);
        Capture(directory,"preview.png");
        ExcelExport.Write(Path.Combine(directory,"export.xlsx"),visible);
        autosave.Stop();dirty=false;
    }

    /// <summary>
    /// Works with a cloud account holding one product. Pump(1600) gives the autosave and the cloud
    /// save time to finish before the data is read back from the server.
    /// </summary>
    public void CloudSmokeTest(string directory){
        Check(cloud!=null && catalog.Products.Count==1,"云端测试账号数据错误");
        inputs["Price"].Text="36.8";
        Pump(1600);
        Check(!dirty && cloud.LoadCatalog().Products.Single().Price==36.8,"桌面自动保存未写入云端");
        Check(Find<StackPanel>("AccountControls").Visibility==Visibility.Visible,"云端账号控件未显示");
        OpenGroup(catalog.Products[0].GroupName);
        Window.UpdateLayout();Capture(directory,"cloud-window.png");
    }

    /// <summary>
    /// Depth-first search that returns the first descendant of type T, or null when parent is null
    /// or nothing matches.
    /// </summary>
    private static T VisualChild<T>(DependencyObject parent) where T:DependencyObject {
        if(parent==null)return null;
        for(int i=0;i<VisualTreeHelper.GetChildrenCount(parent);i++){
            var child=VisualTreeHelper.GetChild(parent,i);
            var match=child as T;
            if(match==null)match=VisualChild<T>(child);
            if(match!=null)return match;
        }
        return null;
    }

    /// <summary>
    /// Renders the element named Root at 96 DPI into a PNG; fractional sizes are rounded up.
    /// </summary>
    private void Capture(string directory,string name){
        var element=Find<FrameworkElement>("Root");
        var bitmap=new RenderTargetBitmap((int)Math.Ceiling(element.ActualWidth),(int)Math.Ceiling(element.ActualHeight),96,96,PixelFormats.Pbgra32);
        bitmap.Render(element);
        var encoder=new PngBitmapEncoder();encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using(var stream=File.Create(Path.Combine(directory,name)))encoder.Save(stream);
    }

    /// <summary>
    /// Samples points 7 px inside each edge and corner of the window and checks that the native
    /// window reports the matching resize region for each.
    /// </summary>
    private void CheckResizeEdges(){
        var handle=new System.Windows.Interop.WindowInteropHelper(Window).Handle;
        double width=Window.ActualWidth,height=Window.ActualHeight,edge=7;
        var samples=new[]{
            new Point(edge,height/2),new Point(width-edge,height/2),
            new Point(width/2,edge),new Point(width/2,height-edge),
            new Point(edge,edge),new Point(width-edge,edge),
            new Point(edge,height-edge),new Point(width-edge,height-edge)
        };
        // Expected hit-test results: HTLEFT, HTRIGHT,
        // HTTOP, HTBOTTOM, HTTOPLEFT, HTTOPRIGHT, HTBOTTOMLEFT, HTBOTTOMRIGHT.
        var expected=new[]{10,11,12,15,13,14,16,17};
        for(int i=0;i<samples.Length;i++){
            var point=Window.PointToScreen(samples[i]);
            // Packs screen x into the low 16 bits and y into the high 16 bits; the mask keeps
            // negative coordinates from spilling into the other half.
            int lParam=((int)point.X & 0xffff)|(((int)point.Y & 0xffff)<<16);
            int actual=SendMessage(handle,0x84,IntPtr.Zero,new IntPtr(lParam)).ToInt32();
            Check(actual==expected[i],"窗口缩放区域 "+i+" 命中失败："+actual);
        }
    }

    /// <summary>
    /// Runs a nested dispatcher loop that handles timers and input for the given time, then leaves
    /// when its own timer ends the frame.
    /// </summary>
    private static void Pump(int milliseconds){
        var frame=new DispatcherFrame();
        var timer=new DispatcherTimer{Interval=TimeSpan.FromMilliseconds(milliseconds)};
        timer.Tick+=delegate{timer.Stop();frame.Continue=false;};
        timer.Start();
        Dispatcher.PushFrame(frame);
    }

    /// <summary>
    /// Throws a plain Exception carrying the failure text, which stops the scripted run.
    /// </summary>
    private static void Check(bool condition,string text){if(!condition)throw new Exception(text);}
}
