/*
 * Manages selection, resize adorners and per-element context menus for the elements placed on one
 * page canvas. A left click first clears the selection unless Ctrl is held, then selects every
 * child whose resize adorner is under the mouse and raises SelectionChanged. EnableAdorners and
 * DisableAdorners both go through CreateAdorner, which reuses or creates one ResizeAdorner per
 * element and builds its context menu the first time one is requested. Menu handlers find their
 * target by walking from the clicked item to its ContextMenu, then to its PlacementTarget adorner,
 * then to the adorned element, so that link must be set when the menu is built. Alignment,
 * fit-to-page and half-page commands act on the shared selectedObjects list, and UI labels pass
 * through getTranslation, which caches each language XML file after loading it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows; 
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;

using System.Windows.Media;
using System.Windows.Documents;
using System.Xml;
using Microsoft.Win32;
using System.Management;

namespace MelraRen.BookEditor.Controls.CS {
	/// <summary>
	/// Rappresenta un singolo foglio impaginabile
	/// </summary>
	public partial class PhotoPage : Canvas, IDisposable, INotifyPropertyChanged {

		#region Mouse Down

		/// <summary>
		/// Rebuilds the selection on every left click before any child sees the click, then
		/// notifies SelectionChanged listeners.
		/// </summary>
		protected override void OnPreviewMouseLeftButtonDown(MouseButtonEventArgs e) {
            LicenseControl.SetProduct("bookeditor"); if (!LicenseControl.isActivated()) return;

			// A plain click starts a new selection: the list is emptied and every child's adorner
			// is hidden. With Ctrl held, the existing selection is kept and extended.
			if (!this.is_ctrl_pressed) {
				selectedObjects.Clear();
				foreach (FrameworkElement k in this.Children) {
					DisableAdorners(k, false);
				}
			} 

			// Selection is decided by the adorner's own hit test (IsMouseIn), not by the event
			// source, so several overlapping elements can be selected by one click.
			foreach (FrameworkElement k in this.Children) {
				ResizeAdorner rsz = GetResizeAdorner(k, true);
				if (rsz != null) {
					Point mousePos = e.GetPosition((IInputElement)e.Source);
					if (rsz.IsMouseIn) {
						 // mouse è sull'adorner
						EnableAdorners(k, false);

						// The Contains check keeps a Ctrl-click on an already selected element
						// from adding it a second time.
						if (!selectedObjects.Contains(k)) selectedObjects.Add(k); //aggiungo oggetti alla selezione multipla
					}
				}
			}
			
			// The event always reports an empty removed list and the whole current selection as
			// added, even when nothing changed.
			if (SelectionChanged != null)
				SelectionChanged(this, new SelectionChangedEventArgs(
					SelectedEvent, new List<object>(), selectedObjects.ToList()));

			// Marking the tunnelling preview event handled stops the click from reaching the
			// children and the bubbling MouseLeftButtonDown handlers, so the selection logic here
			// is the only response.
			e.Handled = true; //importante !!!
			
			base.OnPreviewMouseLeftButtonDown(e);
		}

		#endregion

		/// <summary>
		/// Shows the element's resize adorner, creating it and its context menu if needed. It also
		/// sets the enabled state of the page-fit menu items.
		/// </summary>
		private void EnableAdorners(FrameworkElement k, bool onlydroppable) {
            LicenseControl.SetProduct("bookeditor"); if (!LicenseControl.isActivated()) return;

			if (k == null) return;

			// The background layer is not adorned unless _toggleBgLayer is set.
			if (BGLayer() != null && k != null) {
				if (BGLayer().Equals(k) && !_toggleBgLayer)
					return;
			}


			// These items are enabled by default and disabled when the target is the background
			// layer. Any exception here, such as a menu field that has not been assigned yet, is
			// swallowed so the adorner is still shown.
			try {
				mezza_pagina.IsEnabled = true;
				pagina_intera.IsEnabled = true;
				imposta_sfondo.IsEnabled = true;

				if (BGLayer() != null && k != null) {
					if (BGLayer().Equals(k)) {
						mezza_pagina.IsEnabled = false;
						pagina_intera.IsEnabled = false;
						imposta_sfondo.IsEnabled = false;
					}
				}
			} catch (Exception) { }

			// Elements whose name starts with "masklayer" never get an adorner or a menu.
			if (!k.Name.StartsWith("masklayer")) {
				ResizeAdorner rsz = CreateAdorner(k, true);
				if (rsz != null) {
					// onlydroppable chooses the adorner's drop-target visibility mode instead of
					// its full handle display.
					if (onlydroppable) {
						rsz?.ToggleVisibilityDroppable(true);
					} else {
						rsz?.ToggleVisibility(true);
					}
				}
			}
		}

		/// <summary>
		/// Returns the element's ResizeAdorner, or null when the element has no adorner layer. The
		/// existing first adorner is reused, otherwise a new one is added. When addcontext is true
		/// and the adorner has no menu yet, a context menu matching the element type is attached.
		/// </summary>
		private ResizeAdorner CreateAdorner(FrameworkElement k, bool addcontext) {
			if (k == null) return null;

			// Clears the element's own menu so right-clicks show only the menu attached to the
			// adorner.
			k.ContextMenu = null;
			ResizeAdorner rsz = null;
			AdornerLayer adornerLayer = AdornerLayer.GetAdornerLayer(k);
			if (adornerLayer != null) {

				bool has_adorner = false;

				// Only the first adorner is used, and it is cast to ResizeAdorner. A different
				// adorner type in that slot makes the cast throw.
				if (adornerLayer.GetAdorners(k) != null) {
					if (adornerLayer.GetAdorners(k).Length > 0) {
						has_adorner = true;
						rsz = (ResizeAdorner)adornerLayer.GetAdorners(k)[0];
					}
				}

				// The event hook and the three colours are applied only when the adorner is
				// created. Later changes to the colour fields do not reach adorners that already
				// exist.
				if (!has_adorner) {
					rsz = new ResizeAdorner(this, k, false, false);
					rsz.RectangleChanged += new ResizeAdorner.RectangleChangedH(rsz_RectangleChanged);
					adornerLayer.Add(rsz);

					rsz.ColorLine1 = _clr_line1;
					rsz.ColorLine2 = _clr_line2;
					rsz.ColorSwitchSize = _clr_switch_size;
				}

				if (addcontext) {
					// _canAddElements, read when the menu is built, decides whether the editing
					// items are clickable. A menu that already exists keeps the state it was built
					// with.
					bool enabled = _canAddElements;

					MenuItem allinea_sx = new MenuItem() { Header = getTranslation("Allinea a sinistra"), IsEnabled = enabled };
					MenuItem allinea_dx = new MenuItem() { Header = getTranslation("Allinea a destra"), IsEnabled = enabled };
					MenuItem allinea_ce = new MenuItem() { Header = getTranslation("Allinea al centro"), IsEnabled = enabled };

					allinea_sx.Click += new RoutedEventHandler(Allinea_sinistra_Click);
					allinea_dx.Click += new RoutedEventHandler(Allinea_destra_Click);
					allinea_ce.Click += new RoutedEventHandler(Allinea_centro_Click);

					// tipoMenu 1 is a Grid holding a non-mask Image (a photo frame), 2 is a
					// TextBlock and 3 is a bare Image. Any other element keeps 0 and gets an empty
					// menu. The checks use exact type equality, so subclasses do not match.
					int tipoMenu = 0;

					// The menu is built only once per adorner. Later calls with addcontext true
					// leave the existing menu untouched.
					if (rsz.ContextMenu == null) {
						if (k.GetType() == typeof(Grid)) {
							foreach (FrameworkElement x in ((Grid)k).Children) {
								if (x.GetType() == typeof(Image) && !x.Name.StartsWith("masklayer")) {
									tipoMenu = 1;
								}
							}
						}
						
						if (k.GetType() == typeof(TextBlock)) {
							tipoMenu = 2;
						}

						if (k.GetType() == typeof(Image))
							tipoMenu = 3;

						
						ContextMenu cm2 = new ContextMenu();
						switch (tipoMenu) {
							case 1:
								MenuItem _elimina2 = new MenuItem() {
									Header = getTranslation("Elimina"),
									Icon = new Image() { Stretch = Stretch.Uniform, Width = 16, Height = 16, Source = SResources.elimina_b},
									IsEnabled = enabled
								};
								MenuItem _taglia2 = new MenuItem() {
									Header = getTranslation("Taglia"),
									Icon = new Image() { Stretch = Stretch.Uniform, Width = 16, Height = 16, Source = SResources.taglia_b},
									IsEnabled = enabled
								};
								MenuItem _copia2 = new MenuItem() {
									Header = getTranslation("Copia"),
									Icon = new Image() { Stretch = Stretch.Uniform, Width = 16, Height = 16, Source = SResources.copia_b},
									IsEnabled = enabled
								};
								MenuItem _portaavanti2 = new MenuItem() {
									Header = getTranslation("Porta avanti"),
									Icon = new Image() { Stretch = Stretch.Uniform, Width = 16, Height = 16, Source = SResources.portaavanti_b},
									IsEnabled = enabled
								};
								
								MenuItem _portadietro2 = new MenuItem() {
									Header = getTranslation("Porta dietro"),
									Icon = new Image() { Stretch = Stretch.Uniform, Width = 16, Height = 16, Source = SResources.portadietro_b},
									IsEnabled = enabled
								};

								MenuItem _togli_cornice = new MenuItem() { Header = getTranslation("Togli cornice e maschera"), IsEnabled = enabled };
								MenuItem _togli_style = new MenuItem() { Header = getTranslation("Togli effetti su foto"), IsEnabled = enabled };
								MenuItem _togli_water = new MenuItem() { Header = getTranslation("Effetto specchio d'acqua"), IsEnabled = enabled, IsCheckable = true, Name = "effettoSpecchio" };

								MenuItem _openPhotoshop = new MenuItem() { Header = getTranslation("Apri con Adobe Photoshop"), Name = "openPhotoshop" };

								// The class field pagina_intera is replaced here by this item,
								// which is wired to imposta_sfondo_Click. The enable and disable
								// code in EnableAdorners then acts on whatever item the field
								// holds at that moment, which comes from the most recently built
								// photo menu.
								pagina_intera = new MenuItem() { Header = getTranslation("Adatta al foglio"), Name="imposta_sfondo", IsEnabled = enabled };

								MenuItem _blocca_livello = new MenuItem() { Header = getTranslation("Blocca livello"), Name = "bloccaLivello", IsEnabled = enabled };
								_elimina2.Click += new RoutedEventHandler(elimina_Click);
								_taglia2.Click += new RoutedEventHandler(taglia_Click);
								_copia2.Click += new RoutedEventHandler(copia_Click);
								_portaavanti2.Click += new RoutedEventHandler(portaavanti_Click);
								_portadietro2.Click += new RoutedEventHandler(portadietro_Click);
								_togli_cornice.Click += new RoutedEventHandler(togli_cornice_Click);
								_togli_style.Click += new RoutedEventHandler(togli_style_Click);
								_togli_water.Click += new RoutedEventHandler(effettoSpecchio_Click);

								_openPhotoshop.Click += new RoutedEventHandler(openPhotoshop_Click);
								_blocca_livello.Click += new RoutedEventHandler(BloccaLivello_Click);

								pagina_intera.Click += new RoutedEventHandler(imposta_sfondo_Click);

								cm2.Items.Add(_taglia2);
								cm2.Items.Add(_copia2);
								cm2.Items.Add(_elimina2);								
								cm2.Items.Add(new Separator());

								cm2.Items.Add(pagina_intera);

								cm2.Items.Add(allinea_sx);
								cm2.Items.Add(allinea_dx);
								cm2.Items.Add(allinea_ce);
								
								cm2.Items.Add(new Separator());
								
								
								cm2.Items.Add(_portaavanti2);
								cm2.Items.Add(_portadietro2);
								cm2.Items.Add(new Separator());
								cm2.Items.Add(_togli_cornice);
								cm2.Items.Add(_togli_style);									
								cm2.Items.Add(new Separator());
								cm2.Items.Add(_openPhotoshop);

								cm2.Opened += new RoutedEventHandler(cm2_Opened);

								break;
							// Text elements get cut, copy and delete, the three alignments, and
							// ordering. Icons are loaded from pack URIs in this assembly instead
							// of SResources, and the items have no IsEnabled binding to
							// _canAddElements.
							case 2:
								MenuItem _elimina3 = new MenuItem() {
									Header = getTranslation("Elimina"),
									Icon = new Image() { Stretch = Stretch.Uniform, Width = 16, Height = 16, Source = new BitmapImage(new Uri("/MelraRen.BookEditor.Controls.CS;component/Images/delete.png", UriKind.Relative)) }
								};
								MenuItem _taglia3 = new MenuItem() {
									Header = getTranslation("Taglia"),
									Icon = new Image() { Stretch = Stretch.Uniform, Width = 16, Height = 16, Source = new BitmapImage(new Uri("/MelraRen.BookEditor.Controls.CS;component/Images/cut.png", UriKind.Relative)) }
								};
								MenuItem _copia3 = new MenuItem() {
									Header = getTranslation("Copia"),
									Icon = new Image() { Stretch = Stretch.Uniform, Width = 16, Height = 16, Source = new BitmapImage(new Uri("/MelraRen.BookEditor.Controls.CS;component/Images/copy.png", UriKind.Relative)) }
								};
								MenuItem _portaavanti3 = new MenuItem() {
									Header = getTranslation("Porta avanti"),
									Icon = new Image() { Stretch = Stretch.Uniform, Width = 16, Height = 16, Source = new BitmapImage(new Uri("/MelraRen.BookEditor.Controls.CS;component/Images/bringtofront.gif", UriKind.Relative)) }
								};
								
								MenuItem _portadietro3 = new MenuItem() {
									Header = getTranslation("Porta dietro"),
									Icon = new Image() { Stretch = Stretch.Uniform, Width = 16, Height = 16, Source = new BitmapImage(new Uri("/MelraRen.BookEditor.Controls.CS;component/Images/sendtoback.gif", UriKind.Relative)) }
								};
								_elimina3.Click += new RoutedEventHandler(elimina_Click);
								_taglia3.Click += new RoutedEventHandler(taglia_Click);
								_copia3.Click += new RoutedEventHandler(copia_Click);
								_portaavanti3.Click += new RoutedEventHandler(portaavanti_Click);
								_portadietro3.Click += new RoutedEventHandler(portadietro_Click);
								
								cm2.Items.Add(_taglia3);
								cm2.Items.Add(_copia3);								
								cm2.Items.Add(_elimina3);
								cm2.Items.Add(new Separator());
								cm2.Items.Add(allinea_sx);
								cm2.Items.Add(allinea_dx);
								cm2.Items.Add(allinea_ce);
								
								
								cm2.Items.Add(new Separator());
								
								cm2.Items.Add(_portaavanti3);
								cm2.Items.Add(_portadietro3);
								cm2.Opened += new RoutedEventHandler(cm2_Opened);
								break;
							// Bare images get only cut, copy, delete and ordering, with no
							// alignment items and no Opened handler.
							case 3:
								MenuItem _elimina4 = new MenuItem() {
									Header = getTranslation("Elimina"),
									Icon = new Image() { Stretch = Stretch.Uniform, Width = 16, Height = 16, Source = new BitmapImage(new Uri("/MelraRen.BookEditor.Controls.CS;component/Images/delete.png", UriKind.Relative)) }
								};
								MenuItem _taglia4 = new MenuItem() {
									Header = getTranslation("Taglia"),
									Icon = new Image() { Stretch = Stretch.Uniform, Width = 16, Height = 16, Source = new BitmapImage(new Uri("/MelraRen.BookEditor.Controls.CS;component/Images/cut.png", UriKind.Relative)) }
								};
								MenuItem _copia4 = new MenuItem() {
									Header = getTranslation("Copia"),
									Icon = new Image() { Stretch = Stretch.Uniform, Width = 16, Height = 16, Source = new BitmapImage(new Uri("/MelraRen.BookEditor.Controls.CS;component/Images/copy.png", UriKind.Relative)) }
								};
								MenuItem _portaavanti4 = new MenuItem() {
									Header = getTranslation("Porta avanti"),
									Icon = new Image() { Stretch = Stretch.Uniform, Width = 16, Height = 16, Source = new BitmapImage(new Uri("/MelraRen.BookEditor.Controls.CS;component/Images/bringtofront.gif", UriKind.Relative)) }
								};
								
								MenuItem _portadietro4 = new MenuItem() {
									Header = getTranslation("Porta dietro"),
									Icon = new Image() { Stretch = Stretch.Uniform, Width = 16, Height = 16, Source = new BitmapImage(new Uri("/MelraRen.BookEditor.Controls.CS;component/Images/sendtoback.gif", UriKind.Relative)) }
								};
								_elimina4.Click += new RoutedEventHandler(elimina_Click);
								_taglia4.Click += new RoutedEventHandler(taglia_Click);
								_copia4.Click += new RoutedEventHandler(copia_Click);
								_portaavanti4.Click += new RoutedEventHandler(portaavanti_Click);
								_portadietro4.Click += new RoutedEventHandler(portadietro_Click);

								cm2.Items.Add(_taglia4);
								cm2.Items.Add(_copia4);
								cm2.Items.Add(_elimina4);									
								cm2.Items.Add(new Separator());
								cm2.Items.Add(_portaavanti4);
								cm2.Items.Add(_portadietro4);
								break;
						}

						rsz.ContextMenu = cm2;
						// The placement target is set to the last adorner on the element. Every
						// menu handler casts it back to Adorner to recover the element it should
						// act on, so it must be an adorner of k.
						cm2.PlacementTarget = adornerLayer.GetAdorners(k)[adornerLayer.GetAdorners(k).Length - 1];
					}
				}


				return rsz;
			}

			return null;
		}
		
		/// <summary>
		/// Moves every selected element horizontally; the top coordinate is not changed. A
		/// TextBlock's width is multiplied by the ScaleX of the last ScaleTransform in its
		/// TextEffects. For example, on a page 1000 wide with a 200-wide text scaled 0.5: Destra
		/// gives left 1000 − 100 = 900, and Centro gives 500 − 50 = 450.
		/// </summary>
		private void Allinea(Allineamento direzione) {
			if (selectedObjects.Count > 0) {
				foreach (FrameworkElement obj in selectedObjects) {
					
					double el_width_scale = 1;
					
					if(typeof(TextBlock) == obj.GetType()) {
						foreach( TextEffect te in (obj as TextBlock).TextEffects) {
							if(te.Transform != null && typeof(ScaleTransform) == te.Transform.GetType()) {
									el_width_scale = (te.Transform as ScaleTransform).ScaleX;

							}

						}
						
						
						
					}
			
					switch(direzione) {
						case Allineamento.Sinistra:
							Canvas.SetLeft(obj, 0);
							break;
						case Allineamento.Destra:
							Canvas.SetLeft(obj, this.Width - obj.Width*el_width_scale);
							break;
						case Allineamento.Centro:
							Canvas.SetLeft(obj, this.Width / 2 - obj.Width*el_width_scale / 2);
							break;
					}
				}
			}
		}
		
		private void Allinea_centro_Click(object sender, RoutedEventArgs e) {			
			Allinea(Allineamento.Centro);
		}

		private void Allinea_destra_Click(object sender, RoutedEventArgs e) {
			Allinea(Allineamento.Destra);
		}

		private void Allinea_sinistra_Click(object sender, RoutedEventArgs e) {			
			Allinea(Allineamento.Sinistra);
		}

		/// <summary>
		/// Locks or unlocks a photo frame by flipping IsHitTestVisible. A locked Grid no longer
		/// receives mouse input, and a second call unlocks it. RaiseBeforeChange is called before
		/// the change is made.
		/// </summary>
		private void BloccaLivello_Click(object sender, RoutedEventArgs e) {
			FrameworkElement source = (FrameworkElement)e.Source;
			ContextMenu cn = (ContextMenu)source.Parent;
			FrameworkElement fe2 = (FrameworkElement)((Adorner)cn.PlacementTarget).AdornedElement;

			if (fe2.GetType() == typeof(Grid)) {
				RaiseBeforeChange();
				fe2.IsHitTestVisible = !fe2.IsHitTestVisible;
				fe2 = null;

				_haschanged = true;
			}
		}

		/// <summary>
		/// Static, so one language setting applies to every page, and getTranslation reads it on
		/// each call.
		/// </summary>
		public static string language {
			get { return _lang; }
			set { _lang = value; }
		}

		public static string langLocation {
			get { return _lang_location; }
			set { _lang_location = value; }
		}

		/// <summary>
		/// Looks for the file lang\&lt;language&gt;.xml under langLocation and returns the value
		/// attribute of the entry whose key equals input. If the folder, file, entry or attribute
		/// is missing, the input string is returned unchanged, so untranslated labels show the
		/// Italian source text.
		/// </summary>
		public string getTranslation(string input) {
			String result = input;
			String lang_path = "";

			String working_dir = _lang_location + @"\lang";
			if (System.IO.Directory.Exists(working_dir)) {
				if (System.IO.File.Exists(working_dir + "\\" + _lang + ".xml")) {
					lang_path = working_dir + "\\" + _lang + ".xml";
				}
			}

			if (lang_path != "") {
				//carico il file
				XmlDocument curr_language = null;

				// Each parsed file is stored in languages_xml keyed by its full path. A file is
				// read from disk only once, so later edits to it are not picked up.
				if (!languages_xml.ContainsKey(lang_path)) {
					curr_language = new XmlDocument();
					curr_language.Load(lang_path);
					languages_xml.Add(lang_path, curr_language);
				} else {
					curr_language = languages_xml[lang_path];
				}

				XmlNode result_node = curr_language.SelectSingleNode("language/entry[@key=\"" + input + "\"]");
				if (result_node != null) {
					if (result_node.Attributes["value"] != null) {
						result = result_node.Attributes["value"].Value;
					}

				}
			}

			return result;
		}

		private void cm2_Opened(object sender, RoutedEventArgs e) {
		}

		private void pagina_intera_Click(object sender, RoutedEventArgs e) {
			PaginaIntera();
		}

		private void mezza_pagina_Click(object sender, RoutedEventArgs e) {
			MezzaPagina();
		}

		/// <summary>
		/// Adatta il layer selezionato alla metà della pagina
		/// </summary>
		public void MezzaPagina() {
			// Acts only when exactly one non-background Grid is selected. The Grid is resized to
			// half the page width and the full page height, then snapped to the half it currently
			// starts in. On a page 1000 wide, a left of 600 becomes 500 and a left of 400 becomes
			// 0. The last non-mask Image child is then repositioned inside the new frame.
			if (SelectedObjects.Count == 1) {
				if (selectedObjects[0] is Grid && !(selectedObjects[0] as Grid).Name.ToLower().StartsWith("bglayer")) {
					Image i = null;
					foreach (FrameworkElement k in (selectedObjects[0] as Grid).Children) {
						if (k is Image && !k.Name.ToLower().StartsWith("masklayer"))
							i = (Image)k;
					}

					(selectedObjects[0] as FrameworkElement).Width = this.Width / 2;
					(selectedObjects[0] as FrameworkElement).Height = this.Height;

					double mh = 0;
					if (Canvas.GetLeft((FrameworkElement)selectedObjects[0]) >= this.Width / 2)
						mh = this.Width / 2;


					Canvas.SetLeft((FrameworkElement)selectedObjects[0], mh);
					Canvas.SetTop((FrameworkElement)selectedObjects[0], 0);
					if (i != null)
						ResetImagePos(i, (Grid)selectedObjects[0]);
				}
			}
		}

		/// <summary>
		/// Uses the same selection rules as MezzaPagina, but stretches the Grid over the whole page
		/// at 0,0 before repositioning its photo.
		/// </summary>
		public void PaginaIntera() {
			if (SelectedObjects.Count == 1) {
				if (selectedObjects[0] is Grid && !(selectedObjects[0] as Grid).Name.ToLower().StartsWith("bglayer")) {
					Image i = null;
					foreach (FrameworkElement k in (selectedObjects[0] as Grid).Children) {
						if (k is Image && !k.Name.ToLower().StartsWith("masklayer"))
							i = (Image)k;
					}

					(selectedObjects[0] as FrameworkElement).Width = this.Width;
					(selectedObjects[0] as FrameworkElement).Height = this.Height;					

					Canvas.SetLeft((FrameworkElement)selectedObjects[0], 0);
					Canvas.SetTop((FrameworkElement)selectedObjects[0], 0);
					if (i != null)
						ResetImagePos(i, (Grid)selectedObjects[0]);
				}
			}
		}

		/// <summary>
		/// Finds the adorned element through the menu's placement target and asks OpenWithPhotoshop
		/// to open it. A false result shows a translated warning.
		/// </summary>
		private void openPhotoshop_Click(object sender, RoutedEventArgs e) {
			FrameworkElement source = (FrameworkElement)e.Source;
			ContextMenu cn = (ContextMenu)source.Parent;
			FrameworkElement fe2 = (FrameworkElement)((Adorner)cn.PlacementTarget).AdornedElement;

			if (!OpenWithPhotoshop(fe2))
				MessageBox.Show(getTranslation("Adobe Photoshop non è presente su questo computer."), "", MessageBoxButton.OK, MessageBoxImage.Exclamation);
		}

		/// <summary>
		/// Runs after an adorner resize. For each non-mask photo inside a resized Grid, it
		/// recomputes the distortion scale when GetDistorci is set, then repositions the photo.
		/// </summary>
		private void rsz_RectangleChanged(Rect coords, FrameworkElement elem) {
			if (elem is Grid) {
				foreach (FrameworkElement el in (elem as Grid).Children) {
					if (el is Image && !el.Name.StartsWith("masklayer")) {
						Image k = (Image)el;
						Grid gr = (Grid)elem;

						bool specchio = GetDistorci(k);

						if (specchio) {
							TransformGroup g = GetTransformedBitmap(k);

							// The transform group is expected to hold a RotateTransform at index 0
							// and a ScaleTransform at index 1. The casts throw for any other
							// layout.
							RotateTransform prev_rt = (RotateTransform)g.Children[0];
							ScaleTransform prev_st = (ScaleTransform)g.Children[1];

							// For a TransformedBitmap the ratio comes from the untransformed pixel
							// size, so earlier scaling does not feed back into it.
							double ar_img = k.Source.Width / k.Source.Height;
							if (k.Source is TransformedBitmap)
								ar_img = (double)(k.Source as TransformedBitmap).Source.PixelWidth / (double)(k.Source as TransformedBitmap).Source.PixelHeight;

							double ar_cnt = gr.Width / gr.Height;

							double new_scX = 1;
							double new_scY = 1;

							// A portrait frame squeezes X and a landscape or square frame squeezes
							// Y; the image's own orientation does not change which branch runs.
							// For a 300×600 frame (0.5) and a 4000×3000 image (1.333), ScaleX =
							// 0.375. For a 600×300 frame (2), ScaleY = 0.667.
							if (ar_cnt < 1 && (ar_img >= 1 || ar_img < 1)) {
								new_scX = ar_cnt / ar_img;
							}

							if (ar_cnt >= 1 && (ar_img >= 1 || ar_img < 1)) {
								new_scY = ar_img / ar_cnt;
							}

							prev_st.ScaleX = new_scX;
							prev_st.ScaleY = new_scY;

							// A new TransformedBitmap is built from the original source with the
							// updated group. This step needs k.Source to already be a
							// TransformedBitmap.
							k.Source = new TransformedBitmap((k.Source as TransformedBitmap).Source, g);

							// The scale is stored in attached properties on the Image so it stays
							// with the element after this call.
							k.SetValue(ImageScaleXProperty, prev_st.ScaleX);
							k.SetValue(ImageScaleYProperty, prev_st.ScaleY);

						}

						// Repositioning runs for every non-mask photo, distorted or not, and the
						// page is then marked as changed.
						ResetImagePos(el as Image, elem as Grid);
						_haschanged = true;
					}
				}
			}
		}

		/// <summary>
		/// Removes every adorner from the element (mask layers excepted). Any exception during
		/// removal is swallowed.
		/// </summary>
		public void DestroyAdorners(FrameworkElement k) {
            LicenseControl.SetProduct("bookeditor"); if (!LicenseControl.isActivated()) return;

			if (!k.Name.StartsWith("masklayer")) {
				try {
					AdornerLayer adornerLayer = AdornerLayer.GetAdornerLayer(k);
					if (adornerLayer != null) {
						if (adornerLayer.GetAdorners(k) != null) {
							foreach (Adorner ad2 in adornerLayer.GetAdorners(k)) {
								adornerLayer.Remove(ad2);
							}

						}
					}
				} catch {
				}
			}
		}
		/// <summary>
		/// Makes the clicked photo frame the page background using its image URI and the value 1.
		/// The frame is then removed from the canvas unless it is itself the background layer.
		/// </summary>
		private void imposta_sfondo_Click(object sender, RoutedEventArgs e) {
			FrameworkElement source = (FrameworkElement)e.Source;
			ContextMenu cn = (ContextMenu)source.Parent;
			FrameworkElement fe2 = (FrameworkElement)((Adorner)cn.PlacementTarget).AdornedElement;

			if (fe2.GetType() == typeof(Grid)) {
				RaiseBeforeChange();
				SetBackgroundLayer(GetImageUri(fe2), 1);

				if (!fe2.Name.ToLower().StartsWith("bglayer")) {
					this.Children.Remove(fe2);
					fe2 = null;
				}

				_haschanged = true;
			}
		}


		private void imposta_sfondo_opac_Click(object sender, RoutedEventArgs e) {
		}

		/// <summary>
		/// Copies the menu item's checked state into WaterEffectProperty on the frame. It then
		/// invalidates the adorner's arrange so the adorner is laid out again.
		/// </summary>
		private void effettoSpecchio_Click(object sender, RoutedEventArgs e) {
            LicenseControl.SetProduct("bookeditor"); if (!LicenseControl.isActivated()) return;

			FrameworkElement source = (FrameworkElement)e.Source;
			ContextMenu cn = (ContextMenu)source.Parent;
			FrameworkElement fe2 = (FrameworkElement)((Adorner)cn.PlacementTarget).AdornedElement;

			if (fe2.GetType() == typeof(Grid)) {
				fe2.SetValue(WaterEffectProperty, ((MenuItem)sender).IsChecked);
				((ResizeAdorner)cn.PlacementTarget).InvalidateArrange();
			}
		}

		/// <summary>
		/// Clears the style from the frame and from each of its children. It also resets render
		/// transforms on Image and Rectangle children and the border brush, thickness and radius on
		/// Border children.
		/// </summary>
		private void togli_style_Click(object sender, RoutedEventArgs e) {
            LicenseControl.SetProduct("bookeditor"); if (!LicenseControl.isActivated()) return;

			FrameworkElement source = (FrameworkElement)e.Source;
			ContextMenu cn = (ContextMenu)source.Parent;
			FrameworkElement fe2 = (FrameworkElement)((Adorner)cn.PlacementTarget).AdornedElement;

			if (fe2.GetType() == typeof(Grid)) {
				fe2.Style = null;
				foreach (FrameworkElement elem in ((Grid)fe2).Children) {
					elem.Style = null;
					if (elem.GetType() == typeof(Image)) {
						elem.ClearValue(UIElement.RenderTransformProperty);
					}

					if (elem.GetType() == typeof(Border)) {
						((Border)elem).ClearValue(Border.BorderBrushProperty);
						((Border)elem).ClearValue(Border.BorderThicknessProperty);
						((Border)elem).ClearValue(Border.CornerRadiusProperty);
					}

					if (elem.GetType() == typeof(Rectangle)) {
						((Rectangle)elem).ClearValue(UIElement.RenderTransformProperty);
					}

				}
			}
		}

		
		/// <summary>
		/// Hides the element's adorner. Because it goes through CreateAdorner with addcontext
		/// false, an element without an adorner gets a new, hidden one with no menu. Exceptions are
		/// swallowed.
		/// </summary>
		private void DisableAdorners(FrameworkElement k, bool onlydroppable) {
            LicenseControl.SetProduct("bookeditor"); if (!LicenseControl.isActivated()) return;

			if (BGLayer() != null && k != null) {
				if (BGLayer().Equals(k) && !_toggleBgLayer)
					return;
			}



			if (!k.Name.StartsWith("masklayer")) {
				try {
					ResizeAdorner rsz = CreateAdorner(k, false);
					if (onlydroppable) {
						rsz?.ToggleVisibilityDroppable(false);
					} else {
						rsz?.ToggleVisibility(false);
					}
				} catch {
				}
			}
		}

	}
}
