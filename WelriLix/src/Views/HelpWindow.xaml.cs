/*
 * Shows help topics in a category tree beside a reading pane, with a live search filter. The full
 * topic list is loaded once in the constructor and kept in _allTopics. Every search rebuilds the
 * tree from a filtered list, and selecting a leaf shows that topic. A starting key shows a
 * matching topic directly; without one, the first topic appears.
 */
using System.Windows;
using System.Windows.Controls;

namespace WelriLix.Views;

public partial class HelpWindow : Window
{
    private readonly List<HelpTopic> _allTopics;

    public HelpWindow(string? initialTopic = null)
    {
        InitializeComponent();
        Icon = WelriLix.Helpers.AppIconGenerator.CreateIcon(256);
        _allTopics = HelpContent.GetTopics();
        BuildTree(_allTopics);

        // A key with no match shows no topic, and in neither case is a tree item selected.
        if (initialTopic is not null)
            SelectTopic(initialTopic);
        else if (_allTopics.Count > 0)
            ShowTopic(_allTopics[0]);
    }

    private void BuildTree(List<HelpTopic> topics)
    {
        TopicTree.Items.Clear();

        // Each distinct category becomes one bold parent node, and its topics become child nodes
        // that carry the HelpTopic in Tag.
        var categories = topics.Select(t => t.Category).Distinct();
        foreach (var cat in categories)
        {
            var catItem = new TreeViewItem { Header = cat, FontWeight = FontWeights.Bold };
            // The category foreground follows the theme's accent resource, also when the theme changes.
            catItem.SetResourceReference(Control.ForegroundProperty, "ThemeFgAccent");
            foreach (var topic in topics.Where(t => t.Category == cat))
            {
                var topicItem = new TreeViewItem
                {
                    Header = topic.Title,
                    Tag = topic,
                    FontWeight = FontWeights.Normal
                };
                catItem.Items.Add(topicItem);
            }
            TopicTree.Items.Add(catItem);
        }
    }

    private void OnTopicSelected(object sender, RoutedPropertyChangedEventArgs<object> e)
    {
        // Category nodes have no Tag, so selecting one leaves the current topic shown.
        if (e.NewValue is TreeViewItem { Tag: HelpTopic topic })
            ShowTopic(topic);
    }

    private void ShowTopic(HelpTopic topic)
    {
        TopicTitle.Text = topic.Title;
        TopicContent.Text = topic.Content;
    }

    private void SelectTopic(string key)
    {
        var topic = _allTopics.FirstOrDefault(t => string.Equals(t.Key, key, StringComparison.OrdinalIgnoreCase));
        if (topic is not null)
            ShowTopic(topic);
    }

    private void OnSearchChanged(object sender, TextChangedEventArgs e)
    {
        var query = SearchBox.Text.Trim();
        if (string.IsNullOrEmpty(query))
        {
            BuildTree(_allTopics);
            return;
        }

        // Matching ignores case; with no matches the tree empties while the last shown topic stays
        // in the pane.
        var results = _allTopics.Where(t =>
            t.Title.Contains(query, StringComparison.OrdinalIgnoreCase) ||
            t.Content.Contains(query, StringComparison.OrdinalIgnoreCase)).ToList();

        BuildTree(results);
    }
}

public class HelpTopic
{
    public string Key { get; init; } = "";
    public string Category { get; init; } = "";
    public string Title { get; init; } = "";
    public string Content { get; init; } = "";
}
