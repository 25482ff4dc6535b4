/*
 * Lets the user list, add, rename and delete active product categories through a list box and
 * three buttons. Cargar reloads the active categories into _datos and shows their names in the
 * list in the same order, and Sel maps the selected list index back to that list. Each action
 * checks the productos.administrar permission, calls the product service and then reloads.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using MiVeterinaria.Core.Models;

namespace MiVeterinaria.UI.Forms;

/// <summary>Administra las categorías de productos (nuevas, renombrar, eliminar).</summary>
public class CategoriasForm : Form
{
    private readonly AppServices _s;
    private ListBox _lista = null!;
    /// <summary>
    /// Kept in the same order as the list box items, and Sel depends on that index match. Both are
    /// filled together only in Cargar.
    /// </summary>
    private List<Categoria> _datos = new();

    public CategoriasForm(AppServices s)
    {
        _s = s;
        Text = "Categorías";
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(380, 420);
        BackColor = UiTheme.Panel;
        Font = UiTheme.FuenteBase;

        _lista = new ListBox { Dock = DockStyle.Fill, Font = new Font("Segoe UI", 11f), IntegralHeight = false };
        var pie = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 56, Padding = new Padding(6) };
        pie.Controls.Add(Boton("Nueva", UiTheme.Primario, (_, _) => Nueva()));
        pie.Controls.Add(Boton("Renombrar", UiTheme.Acento, (_, _) => Renombrar()));
        pie.Controls.Add(Boton("Eliminar", UiTheme.Peligro, (_, _) => Eliminar()));

        Controls.Add(_lista);
        Controls.Add(pie);
        Cargar();
    }

    private Button Boton(string t, Color c, EventHandler h)
    {
        var b = new Button { Text = t, Width = 110, Height = 42, Margin = new Padding(4) };
        UiTheme.EstiloBoton(b, c);
        b.Click += h;
        return b;
    }

    private void Cargar()
    {
        _datos = _s.Productos.ListarCategorias(soloActivas: true);
        _lista.Items.Clear();
        foreach (var c in _datos) _lista.Items.Add(c.Nombre);
    }

    private Categoria? Sel()
    {
        int i = _lista.SelectedIndex;
        // Returns null when nothing is selected (index -1) or the index falls outside _datos.
        return i >= 0 && i < _datos.Count ? _datos[i] : null;
    }

    private void Nueva()
    {
        if (!PermisoHelper.Asegurar(_s, this, "productos.administrar", "Crear categoría")) return;
        string? n = PromptForm.Texto(this, "Nueva categoría", "Nombre:");
        // A cancelled prompt or a blank name ends here without calling the service.
        if (string.IsNullOrWhiteSpace(n)) return;
        // Service errors are shown in a message box, and the list is left as it was.
        try { _s.Productos.CrearCategoria(n); Cargar(); }
        catch (Exception ex) { MessageBox.Show(ex.Message, "Mi Veterinaria"); }
    }

    private void Renombrar()
    {
        // Selection is checked before the permission prompt, so with nothing selected no
        // permission check runs.
        var sel = Sel(); if (sel == null) return;
        if (!PermisoHelper.Asegurar(_s, this, "productos.administrar", "Renombrar categoría")) return;
        string? n = PromptForm.Texto(this, "Renombrar", "Nombre:", sel.Nombre);
        if (string.IsNullOrWhiteSpace(n)) return;
        // The trimmed name is stored and the category is marked active again before the update, so
        // it stays in the active-only list that Cargar loads.
        sel.Nombre = n!.Trim(); sel.Activo = true;
        _s.Productos.ActualizarCategoria(sel);
        Cargar();
    }

    private void Eliminar()
    {
        var sel = Sel(); if (sel == null) return;
        if (!PermisoHelper.Asegurar(_s, this, "productos.administrar", "Eliminar categoría")) return;
        if (MessageBox.Show($"¿Eliminar la categoría '{sel.Nombre}'?", "Mi Veterinaria",
            MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        // Runs only after the user answers Yes; the list is then reloaded from the service.
        _s.Productos.EliminarCategoria(sel.Id);
        Cargar();
    }
}
