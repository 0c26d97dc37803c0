/*
 * Asks for a name and shows the slug derived from it, enabling OK only when that slug is
 * non-empty. Enter acts as OK, Escape cancels, and the dialog closes with DialogResult true only
 * through OK.
 */
using System.Windows;
using System.Windows.Input;
using DalnoRo.Nucleo;

namespace DalnoRo;

public partial class JanelaNome : Window {
    public string Nome => caixa.Text.Trim();

    public JanelaNome(string? atual) {
        InitializeComponent();
        caixa.Text = atual ?? "";
        caixa.SelectAll();
        Loaded += (_, _) => caixa.Focus();
        caixa.KeyDown += (_, e) => { if (e.Key == Key.Enter) Ok_Click(null, null!); if (e.Key == Key.Escape) Close(); };
        // Sets the button state and preview for the starting text before any edit.
        Previa();
    }

    void Previa() {
        var slug = Ambiente.Slug(Nome);
        var ok = slug.Length > 0;
        btOk.IsEnabled = ok;
        lbPrevia.Text = ok ? $"seu canal:  {Ambiente.Link}  →  {slug}" : "Use letras ou números.";
    }

    void Caixa_TextChanged(object s, RoutedEventArgs e) => Previa();

    void Ok_Click(object s, RoutedEventArgs e) {
        // Checked again because Enter calls this directly, bypassing the disabled button.
        if (Ambiente.Slug(Nome).Length == 0) return;
        DialogResult = true;
        Close();
    }

    void Cancelar_Click(object s, RoutedEventArgs e) => Close();
}
