/*
 * Records money in or out of the session's current cash box and lists that box's movements in a
 * grid. Registrar checks for a positive amount in the current culture and a non-blank reason, asks
 * PermisoHelper for permission only for outflows, writes the movement and an audit entry with the
 * matching action key, then clears the inputs and reloads the grid. Both methods read
 * _s.Session.CajaActual, and the constructor already uses its Id through CargarMovimientos.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using MiVeterinaria.Core.Models;
using MiVeterinaria.Services;

namespace MiVeterinaria.UI.Forms{public class MovimientoCajaForm:Form{private readonly AppServices _s;private RadioButton _rbEntrada,_rbSalida;private TextBox _txtMonto,_txtMotivo;private DataGridView _grid;
public MovimientoCajaForm(AppServices s){_s=s;Text="Caja - Entradas y salidas";StartPosition=FormStartPosition.CenterParent;ClientSize=new System.Drawing.Size(640,480);BackColor=UiTheme.Panel;Font=UiTheme.FuenteBase;
_rbEntrada=new RadioButton{Text="Entrada de dinero",Left=20,Top=20,Width=200,Checked=true};_rbSalida=new RadioButton{Text="Salida de dinero",Left=230,Top=20,Width=200};
var lblM=new Label{Text="Monto:",Left=20,Top=56,Width=80};_txtMonto=new TextBox{Left=100,Top=52,Width=160,Font=UiTheme.FuenteGrande};var lblMo=new Label{Text="Motivo:",Left=20,Top=96,Width=80};_txtMotivo=new TextBox{Left=100,Top=92,Width=420};
var btn=new Button{Text="Registrar",Left=100,Top=130,Width=160,Height=40};UiTheme.EstiloBoton(btn);btn.Click+=(o,ev)=>Registrar();
_grid=new DataGridView{Left=20,Top=190,Width=600,Height=270,Anchor=AnchorStyles.Top|AnchorStyles.Bottom|AnchorStyles.Left|AnchorStyles.Right};UiTheme.EstiloGrid(_grid);
Controls.Add(_rbEntrada);Controls.Add(_rbSalida);Controls.Add(lblM);Controls.Add(_txtMonto);Controls.Add(lblMo);Controls.Add(_txtMotivo);Controls.Add(btn);Controls.Add(_grid);CargarMovimientos();}
/// <summary>
/// Zero and negative amounts are rejected; the direction of the movement comes from the radio
/// buttons, not from the sign.
/// </summary>
private void Registrar(){decimal monto;if(!decimal.TryParse(_txtMonto.Text.Trim(),System.Globalization.NumberStyles.Number,System.Globalization.CultureInfo.CurrentCulture,out monto)||monto<=0){MessageBox.Show("Ingrese un monto v\u00E1lido.","Mi Veterinaria",MessageBoxButtons.OK,MessageBoxIcon.Information);return;}
if(string.IsNullOrWhiteSpace(_txtMotivo.Text)){MessageBox.Show("El motivo es obligatorio.","Mi Veterinaria",MessageBoxButtons.OK,MessageBoxIcon.Information);return;}
// Only outflows require the "caja.salida" permission; if it is refused the method returns with the
// inputs kept.
bool esSalida=_rbSalida.Checked;if(esSalida&&!PermisoHelper.Asegurar(_s,this,"caja.salida","Registrar salida de dinero"))return;
try{int cajaId=_s.Session.CajaActual.Id;int usuarioId=_s.Session.UsuarioActual.Id;
if(esSalida){_s.Caja.RegistrarSalida(cajaId,monto,_txtMotivo.Text,usuarioId);}else{_s.Caja.RegistrarEntrada(cajaId,monto,_txtMotivo.Text,usuarioId);}
_s.Auditoria.Registrar(usuarioId,esSalida?"caja.salida":"caja.entrada","movimientos_caja",cajaId.ToString(),UiTheme.Money(monto)+" - "+_txtMotivo.Text);
_txtMonto.Clear();_txtMotivo.Clear();CargarMovimientos();}catch(Exception ex){MessageBox.Show(ex.Message,"Mi Veterinaria",MessageBoxButtons.OK,MessageBoxIcon.Warning);}}
/// <summary>
/// Clearing DataSource and the columns before rebinding makes the grid regenerate its columns from
/// the new list instead of keeping the old ones.
/// </summary>
private void CargarMovimientos(){var movs=_s.Caja.ListarMovimientos(_s.Session.CajaActual.Id);_grid.DataSource=null;_grid.Columns.Clear();
// Each movement is projected to an anonymous object whose time and amount are preformatted
// strings, and those properties become the grid's columns.
var list=new List<object>();foreach(var m in movs){list.Add(new{Hora=m.Fecha.ToString("HH:mm"),m.Tipo,Monto=UiTheme.Money(m.Monto),m.Motivo});}
_grid.DataSource=list;}}}
