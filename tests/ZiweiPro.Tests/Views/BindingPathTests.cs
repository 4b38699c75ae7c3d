/*
 * The views can't run here, so a renamed view-model property would only show as an empty screen.
 * These tests read each view's XAML and resolve every {Binding} path against the type the view
 * binds to: DataContext="{Binding X}" moves to X's type, ItemsSource="{Binding X}" makes the
 * item type of X the context of the element's children (templates, columns).
 */
using System.Reflection;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using FortuneKit.Presentation.ViewModels;
using ZiweiPro.Presentation.ViewModels;

namespace ZiweiPro.Tests.Views;

public class BindingPathTests
{
    private const string Desktop = "006_ZiweiProDesktop/src/";
    private const string Kit = "009_FortuneKitWpf/src/Views/";

    // View file -> the DataContext the window gives it; every other view gets the ShellViewModel.
    private static readonly Dictionary<string, Type> ViewContexts = new()
    {
        [Desktop + "Views/ThemeDetailView.xaml"] = typeof(ThemeDetailViewModel),
        [Kit + "ActivationView.xaml"] = typeof(FortuneShellViewModelBase),
        [Kit + "AiAssistantView.xaml"] = typeof(FortuneShellViewModelBase),
        [Kit + "SocialPostView.xaml"] = typeof(FortuneShellViewModelBase),
        [Kit + "SettingsView.xaml"] = typeof(FortuneShellViewModelBase),
    };

    private static Type ContextOf(string file) =>
        ViewContexts.TryGetValue(file, out var type) ? type : typeof(ShellViewModel);

    public static TheoryData<string> ViewFiles()
    {
        var root = RepoRoot();
        var data = new TheoryData<string>();
        foreach (var dir in new[] { Desktop, Desktop + "Views/", Kit })
            foreach (var path in Directory.GetFiles(Path.Combine(root, dir), "*.xaml").Order())
                if (!path.EndsWith("App.xaml")) data.Add(dir + Path.GetFileName(path));
        return data;
    }

    [Theory]
    [MemberData(nameof(ViewFiles))]
    public void EveryBindingPathNamesAPublicProperty(string file)
    {
        var errors = new List<string>();
        Walk(XDocument.Load(Path.Combine(RepoRoot(), file)).Root!, ContextOf(file), errors);
        Assert.True(errors.Count == 0, string.Join("\n", errors));
    }

    private static void Walk(XElement element, Type? context, List<string> errors, Type? root = null)
    {
        // Templates kept as resources are applied to items whose type the file doesn't say.
        if (element.Name.LocalName.EndsWith(".Resources")) context = null;
        var dataContext = element.Attribute("DataContext");
        if (dataContext is not null && BindingPaths(dataContext.Value).SingleOrDefault() is { Ancestor: null } dc)
            context = Resolve(context, dc.Path, errors);
        root ??= context;
        Type? itemType = null;
        var hasItems = false;
        foreach (var attribute in element.Attributes().Where(a => a != dataContext))
        {
            foreach (var (path, ancestor) in BindingPaths(attribute.Value))
            {
                // {RelativeSource AncestorType=Window/UserControl}: DataContext.X names X on the
                // window's ShellViewModel or on the view's own DataContext.
                var type = ancestor is null ? Resolve(context, path, errors)
                    : path.StartsWith("DataContext.")
                        ? Resolve(ancestor == "Window" ? typeof(ShellViewModel) : root, path["DataContext.".Length..], errors)
                        : null;
                if (attribute.Name.LocalName == "ItemsSource") itemType = ItemTypeOf(type);
            }
            hasItems |= attribute.Name.LocalName == "ItemsSource";
        }
        foreach (var name in new[] { "DisplayMemberPath", "SelectedValuePath" })
            if (element.Attribute(name) is { } member && itemType is not null)
                Resolve(itemType, member.Value, errors);
        foreach (var child in element.Elements())
            Walk(child, hasItems ? itemType : context, errors, root);
    }

    // The paths of the {Binding} expressions in an attribute, with the ancestor type of a
    // RelativeSource binding to the window or the view; bindings to named elements or other
    // sources are left out, as is the bare {Binding}.
    private static IEnumerable<(string Path, string? Ancestor)> BindingPaths(string value)
    {
        foreach (Match m in Regex.Matches(value, @"\{Binding\b((?:[^{}]|\{[^{}]*\})*)\}"))
        {
            var ancestor = Regex.Match(m.Value, @"AncestorType=(Window|UserControl)\b").Groups[1].Value;
            var parts = Regex.Replace(m.Groups[1].Value, @"\{[^{}]*\}", "").Split(',').Select(p => p.Trim()).ToList();
            if (parts.Any(p => Regex.IsMatch(p, @"^(ElementName|Source)\s*=")
                || (p.StartsWith("RelativeSource") && ancestor.Length == 0))) continue;
            var path = parts.FirstOrDefault(p => p.Length > 0 && !p.Contains('='))
                ?? parts.FirstOrDefault(p => p.StartsWith("Path="))?[5..];
            if (!string.IsNullOrWhiteSpace(path)) yield return (path.Trim(), ancestor.Length > 0 ? ancestor : null);
        }
    }

    // The type the path leads to, or null where it can't be known; a missing property is an error.
    private static Type? Resolve(Type? type, string path, List<string> errors)
    {
        foreach (var segment in path.Split('.'))
        {
            if (type is null || type == typeof(object) || segment.StartsWith('(')) return null;
            var name = segment.Split('[')[0];
            var property = new[] { type }.Concat(type.IsInterface ? type.GetInterfaces() : [])
                .SelectMany(t => t.GetProperties(BindingFlags.Public | BindingFlags.Instance))
                .FirstOrDefault(p => p.Name == name);
            if (property is null)
            {
                errors.Add($"{type.Name} has no property {name} (path {path})");
                return null;
            }
            type = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
            if (segment.Contains('[')) type = ItemTypeOf(type);
        }
        return type;
    }

    private static Type? ItemTypeOf(Type? type) =>
        type is null || type == typeof(string) ? null
        : type.IsArray ? type.GetElementType()
        : new[] { type }.Concat(type.GetInterfaces())
            .FirstOrDefault(t => t.IsGenericType && t.GetGenericTypeDefinition() == typeof(IEnumerable<>))
            ?.GetGenericArguments()[0];

    private static string RepoRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "ZiweiPro.sln"))) dir = dir.Parent!;
        return dir.FullName;
    }
}
