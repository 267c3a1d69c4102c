/*
 * A modal WPF dialog, built from an embedded XAML resource, signs a user into a CloudClient,
 * forces a password change when the account is flagged for one, and loads the catalog before
 * closing. Show builds a fresh client and hands it back only on success, logging out otherwise.
 * ChangePassword reuses a signed-in client and opens straight on the password form. Submit serves
 * both modes: changingPassword picks the active form, busy blocks re-entry and closing while a
 * background call runs, and accepted is set only after every step succeeds.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media.Imaging;

/// <summary>
/// Modal sign-in to the ROI cloud and forced first-use password change prompt.
/// </summary>
public sealed class CloudLogin
{
    /// <summary>
    /// Every control is reached through Find by its x:Name in this window.
    /// </summary>
    public readonly Window Window;
    public CloudClient Client { get; private set; }
    /// <summary>
    /// True only when built around an existing client, which opens on the password form and skips
    /// the catalog load.
    /// </summary>
    private readonly bool passwordOnly;
    /// <summary>
    /// Set while a background call runs, so it blocks a second Submit and the window's Closing
    /// event.
    /// </summary>
    private bool busy;
    /// <summary>
    /// Read by Show and ChangePassword once ShowDialog returns.
    /// </summary>
    private bool accepted;
    private bool changingPassword;

    private T Find<T>(string name) where T : class
    {
        // Returns null for an absent name or a different element type, so callers would throw on a
        // renamed control.
        return Window.FindName(name) as T;
    }

    private CloudLogin(string baseUrl, CloudClient existing)
    {
        // Show() without an argument builds a new client for CloudClient.DefaultBaseUrl.
        Client = existing ?? new CloudClient(baseUrl ?? CloudClient.DefaultBaseUrl);
        passwordOnly = existing != null;
        using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("CloudLogin.xaml"))
        {
            Window = (Window)XamlReader.Load(stream);
        }
        using (Stream iconStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("app.png"))
        {
            if (iconStream != null)
            {
                BitmapImage icon = new BitmapImage();
                icon.BeginInit();
                // OnLoad reads the whole image before the using block disposes the stream, and the
                // frozen bitmap is shared by the window icon and the Logo.
                icon.CacheOption = BitmapCacheOption.OnLoad;
                icon.StreamSource = iconStream;
                icon.EndInit();
                icon.Freeze();
                Window.Icon = icon;
                Find<Image>("Logo").Source = icon;
            }
        }
        // Cap the height so the password fields stay reachable when Windows
        // renders the dialog above 100% DPI — small laptops would otherwise
        // push the Submit button off-screen.
        Window.MaxHeight = SystemParameters.WorkArea.Height;
        // With a XAML height of 900 and a work area of 760, the window opens 760 tall.
        Window.Height = Math.Min(Window.Height, Window.MaxHeight);
        Find<TextBlock>("Server").Text = new Uri(Client.BaseUrl).Host;
        Find<Button>("Submit").Click += async delegate { await Submit(); };
        Find<Button>("Cancel").Click += delegate { Window.Close(); };
        // Cancel is disabled while busy, but the title-bar close still raises Closing, so this
        // keeps the dialog open until the call ends.
        Window.Closing += delegate(object sender, System.ComponentModel.CancelEventArgs e) { if (busy) e.Cancel = true; };
        Window.Loaded += delegate { if (passwordOnly) ShowPasswordForm(false); else Find<TextBox>("Username").Focus(); };
    }

    public static CloudClient Show(string baseUrl = null)
    {
        CloudLogin login = new CloudLogin(baseUrl, null);
        login.Window.ShowDialog();
        // Any close without success, including a login whose catalog load failed, logs out. Logout
        // errors are swallowed so a cancel still returns null.
        if (!login.accepted)
        {
            try
            {
                login.Client.Logout();
            }
            catch (Exception)
            {
            }
        }
        return login.accepted ? login.Client : null;
    }

    /// <summary>Voluntary, modal account password change for a signed-in user.</summary>
    public static bool ChangePassword(Window owner, CloudClient client)
    {
        // Passing the client makes passwordOnly true.
        CloudLogin login = new CloudLogin(client.BaseUrl, client);
        login.Window.Owner = owner;
        login.Window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        login.Window.ShowDialog();
        return login.accepted;
    }

    /// <summary>
    /// required is true only for the server-flagged first-login change.
    /// </summary>
    private void ShowPasswordForm(bool required)
    {
        changingPassword = true;
        Find<StackPanel>("LoginFields").Visibility = Visibility.Collapsed;
        Find<StackPanel>("PasswordFields").Visibility = Visibility.Visible;
        Find<TextBlock>("Heading").Text = required ? "设置你的新密码" : "修改账号密码";
        Find<TextBlock>("Intro").Text = required ? "首次登录请修改初始密码，再进入你的商品库。" : "修改后，其他设备的登录将失效。";
        Find<Button>("Submit").Content = required ? "保存密码并进入" : "保存新密码";
        Find<TextBlock>("Status").Text = "新密码须为 10–128 个字符。";
        Find<PasswordBox>("CurrentPassword").Focus();
    }

    private async Task Submit()
    {
        if (busy) return;
        // Capture every credential on the UI thread; the worker thread never
        // touches a WPF control. Passwords linger in .NET strings until GC,
        // an inherent CLR limitation — clear the fields on the way out.
        string username = Find<TextBox>("Username").Text.Trim();
        string password = Find<PasswordBox>("Password").Password;
        string current = Find<PasswordBox>("CurrentPassword").Password;
        string next = Find<PasswordBox>("NewPassword").Password;
        string confirm = Find<PasswordBox>("ConfirmPassword").Password;
        // This check runs before busy is set, so no call is made and the buttons stay enabled.
        if (changingPassword && next != confirm)
        {
            Find<TextBlock>("Status").Text = "两次输入的新密码不一致。";
            return;
        }
        busy = true;
        Find<Button>("Submit").IsEnabled = false;
        Find<Button>("Cancel").IsEnabled = false;
        Find<TextBlock>("Status").Text = changingPassword ? "正在保存密码…" : "正在安全登录…";
        try
        {
            if (changingPassword)
            {
                // The network call runs off the UI thread, and await resumes on the UI thread, so
                // the Find calls after it are valid.
                await Task.Run(delegate { Client.ChangePassword(current, next); });
                foreach (string name in new[] { "CurrentPassword", "NewPassword", "ConfirmPassword" })
                    Find<PasswordBox>(name).Clear();
                // The voluntary change ends here. In the Show flow, the change is the last gate
                // before the catalog.
                if (!passwordOnly)
                    await Task.Run(() => Client.LoadCatalog());
            }
            else
            {
                // On a retry after a failed catalog load, User is already set, so login is not
                // repeated.
                if (Client.User == null)
                    await Task.Run(delegate { Client.Login(username, password); });
                Find<PasswordBox>("Password").Clear();
                Find<StackPanel>("LoginFields").Visibility = Visibility.Collapsed;
                Find<TextBlock>("Intro").Text = "当前账号：" + Client.User.Username;
                Find<Button>("Submit").Content = "重新连接商品库";
                if (Client.User.MustChangePassword)
                {
                    ShowPasswordForm(true);
                    // The finally block still runs and re-enables the buttons. accepted stays
                    // false, so the dialog stays open on the password form.
                    return;
                }
                await Task.Run(() => Client.LoadCatalog());
            }
            // Reached only when every awaited call completed without throwing.
            accepted = true;
        }
        catch (Exception ex)
        {
            // Catalog / Cloud / argument failures carry safe user-facing
            // messages; anything unexpected stays generic rather than leaking
            // an API path or server detail.
            Find<TextBlock>("Status").Text =
                ex is CloudException || ex is ArgumentException || ex is InvalidOperationException
                    ? ex.Message
                    : "连接未完成，请稍后重试。";
            // Only a failure in the voluntary (non-mandatory) change path may
            // return to the account view; the mandatory first-login gate and
            // the initial login must never expose the authenticated form.
            if (changingPassword && Client.User != null && !Client.User.MustChangePassword && !passwordOnly)
            {
                // Leaving password mode means the next Submit takes the login branch, which skips
                // Login because User is set and goes on to the catalog load.
                changingPassword = false;
                Find<StackPanel>("PasswordFields").Visibility = Visibility.Collapsed;
                Find<TextBlock>("Heading").Text = "密码已更新";
                Find<TextBlock>("Intro").Text = "重新连接后进入你的商品库。";
                Find<Button>("Submit").Content = "重新连接";
            }
        }
        finally
        {
            // Drops these references so the local copies outlive the call no longer.
            password = current = next = confirm = null;
            busy = false;
            Find<Button>("Submit").IsEnabled = true;
            Find<Button>("Cancel").IsEnabled = true;
        }
        // Closing after finally has cleared busy; otherwise the Closing handler would cancel it.
        if (accepted) Window.Close();
    }
}
