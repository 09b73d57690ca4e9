/*
 * Runs a first-run guided tour on a window's Canvas layer. Each step dims the whole window except
 * a rounded hole around one target element, draws an accent ring on that hole and places an
 * explanation bubble near it. Start resets to the first step, shows the layer and hooks the key
 * and resize events. Show rebuilds every child of the layer for the current index, so each
 * navigation and each resize redraws the whole layer. Close unhooks the events and empties the
 * layer. Finish does the same and then raises Finished with the user's choice to place the overlay
 * now.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using EvsaZo.Localization;
using EvsaZo.Models;
using EvsaZo.ViewModels;

namespace EvsaZo.Views;

/// <summary>
/// Guía de la primera ejecución: la pantalla se atenúa salvo el elemento que se está
/// explicando, y una burbuja lo presenta.
/// </summary>
public sealed class WelcomeTour
{
	public const string DiscordInvite = "https://discord.gg/EXAMPLE";

	/// <summary>Un paso: qué enseña, y el elemento de la pantalla al que apunta (si lo hay).</summary>
	private record Step(string Title, string Text,
		Func<FrameworkElement> Target = null, bool Discord = false);

	/// <summary>
	/// Used as the Border's fixed width and as the width given to Measure in Show, so the measured
	/// height matches the width actually rendered.
	/// </summary>
	private const double BubbleWidth = 460;
	/// <summary>
	/// Gap is both the space between the target and the bubble and the smallest distance
	/// BubblePosition leaves to the window edges.
	/// </summary>
	private const double Gap = 14;

	private static readonly Brush Accent = new SolidColorBrush(Color.FromRgb(255, 106, 0));
	private static readonly Brush Dim = new SolidColorBrush(Color.FromArgb(168, 0, 0, 0));
	private static readonly Brush BubbleBackground = new SolidColorBrush(Color.FromArgb(245, 16, 20, 34));
	/// <summary>
	/// Built once and shared by every LinkButton on every step.
	/// </summary>
	private static readonly ControlTemplate TransparentTemplate = CreateTransparentTemplate();

	private readonly Window _window;
	private readonly Canvas _layer;
	private readonly MainWindowViewModel _viewModel;
	private readonly IReadOnlyList<Step> _steps;
	/// <summary>
	/// Current step, reset to 0 by Start and kept within 0..Count-1 by the clamp in Go.
	/// </summary>
	private int _index;

	/// <summary>Se lanza cuando termina el tour. El parámetro indica si el usuario quiere
	/// colocar el overlay ya, sin esperar a tener sesión en pista.</summary>
	public event Action<bool> Finished;

	/// <summary>True mientras la guía se está mostrando.</summary>
	public bool IsActive { get; private set; }

	/// <summary>
	/// Stores the references and builds the fixed step list. Target delegates capture tabs and
	/// timingDock and run only inside Show, so each redraw looks the tab button up again and reads
	/// its current visibility and position.
	/// </summary>
	public WelcomeTour(Window window, Canvas layer, MainWindowViewModel viewModel, TabBar tabs,
		FrameworkElement timingDock)
	{
		_window = window;
		_layer = layer;
		_viewModel = viewModel;

		// Array order is display order, and the "n / Count" counter follows it. The Challenges and
		// Race tabs are each targeted by two consecutive steps. Steps with no Target get a fully
		// dimmed window and a centered bubble.
		_steps = new[]
		{
			new Step(L.T("👋  ¡Bienvenido a EvsaZo!"),
				L.T("Te enseñamos las pestañas en orden, de izquierda a derecha, y los widgets " +
					"de carrera. Puedes saltarlo cuando quieras y repetirlo desde Configuración."),
				Discord: true),
			new Step(L.T("La barra de pestañas"),
				L.T("Todo el overlay está aquí. Pulsa una pestaña para abrir su panel y vuelve " +
					"a pulsarla para cerrarlo. Se ve con una sesión de iRacing abierta y fuera " +
					"del coche; al subir al coche o abrir el garaje se oculta para no molestar."),
				() => tabs),
			new Step(L.T("📦  Ixterel"),
				L.T("Qué es Ixterel, las novedades de cada versión y el aviso cuando hay una " +
					"nueva para instalar."),
				() => tabs.TabButton(TabType.Ixterel)),
			new Step(L.T("👤  Perfil"),
				L.T("Tus datos de iRacing, tus redes (salen en tu ficha y, si pones tu Twitch, " +
					"en la pestaña TV cuando emitas) y las medallas y trofeos que has ganado " +
					"en los desafíos."),
				() => tabs.TabButton(TabType.Profile)),
			new Step(L.T("🌐  Comunidad"),
				L.T("Las comunidades de Ixterel (ligas, equipos, escuderías) con su Discord, " +
					"Twitch y web. Si tienes una, pide que la añadamos desde aquí."),
				() => tabs.TabButton(TabType.Community)),
			new Step(L.T("🏆  Serie"),
				L.T("Cómo va la semana en la serie que estás corriendo: tiempos, limpieza, " +
					"adelantamientos e iRating. Puedes verlo entre todos, solo los de tu país, " +
					"tu equipo o tus rivales. " +
					"En una liga o sesión privada enseña esa competición."),
				() => tabs.TabButton(TabType.Times)),
			new Step(L.T("🎯  Desafíos: qué son"),
				L.T("Cada semana, en cada serie oficial, compites en estos desafíos contra todos " +
					"los que corren esa serie:\n" +
					"•  ⏱ Velocidad: tu mejor vuelta, dentro de tu clase.\n" +
					"•  🧹 Limpieza: menos incidentes de media por carrera.\n" +
					"•  ⚔ Adelantamientos: los que más posiciones ganan en total.\n" +
					"•  📈 iRating: más iRating ganado de media por carrera.\n" +
					"•  🏁 Victorias: ganar 1, 2 o 3 o más carreras, con SOF de menos o de más de 2000.\n" +
					"Solo cuentan las carreras oficiales. Limpieza e iRating piden al menos 3 " +
					"carreras en la semana. Cada martes iRacing estrena semana y todo empieza de cero."),
				() => tabs.TabButton(TabType.Challenges)),
			new Step(L.T("🥇  Desafíos: medallas y trofeos"),
				L.T("En cada desafío te llevas premio según tu puesto entre todos los de la serie:\n" +
					"•  🏆 Trofeo de oro, plata o bronce: 1º, 2º y 3º.\n" +
					"•  🥇 Medalla de oro: el 5 % mejor.\n" +
					"•  🥈 Plata: el 15 % mejor.\n" +
					"•  🥉 Bronce: el 30 % mejor.\n" +
					"En la pestaña ves en qué puesto vas ahora y el histórico de lo que has " +
					"ganado. Lo conseguido se queda en tu perfil y suma en el Ranking. En pista, " +
					"antes de la salida, el widget de medallas te dice qué te falta para la siguiente."),
				() => tabs.TabButton(TabType.Challenges)),
			new Step(L.T("📆  Eventos"),
				L.T("Las ligas de iRacing vinculadas a la comunidad, sus próximas sesiones y tu " +
					"historial en ligas y campeonatos."),
				() => tabs.TabButton(TabType.Events)),
			new Step(L.T("🏅  Ranking"),
				L.T("La clasificación de la comunidad Ixterel según las medallas y trofeos de los " +
					"desafíos: de todos, de los equipos y de tu equipo."),
				() => tabs.TabButton(TabType.Ranking)),
			new Step(L.T("🏁  Carrera"),
				L.T("Lo que pasa en tu carrera en directo. Al terminar, vota al MVP y deja tu " +
					"declaración de prensa."),
				() => tabs.TabButton(TabType.Race)),
			new Step(L.T("🎬  Clips de la repetición"),
				L.T("También en Carrera: con la repetición abierta, «Generar clips» " +
					"graba con Streamlabs u OBS tu salida, adelantamientos, luchas y toques, y te da " +
					"los vídeos listos para redes (vertical, Instagram, cuadrado y PC), con música y " +
					"un vídeo resumen. Se configura desde su ⚙."),
				() => tabs.TabButton(TabType.Race)),
			new Step(L.T("📺  TV"),
				L.T("Los pilotos y comunidades de Ixterel que están en directo en Twitch, primero " +
					"los que emiten iRacing. Pon tu canal en tu perfil para salir tú también."),
				() => tabs.TabButton(TabType.TV)),
			new Step(L.T("📊  Estadísticas"),
				L.T("Gráficas de tu rendimiento: tus vueltas, tus medallas por semana, cómo te va " +
					"en cada serie y tu limpieza. Se van añadiendo poco a poco."),
				() => tabs.TabButton(TabType.Stats)),
			new Step(L.T("⚙  Configuración"),
				L.T("Idioma, arranque con Windows, los widgets que quieres ver y los comentarios " +
					"en directo. Desde aquí puedes repetir esta guía y colocar todo en pantalla."),
				() => tabs.TabButton(TabType.Settings)),
			new Step(L.T("Widgets de carrera"),
				L.T("En pista, cada uno sale solo cuando hace falta:\n" +
					"•  Tabla de tiempos: en boxes, con la lengüeta del borde derecho.\n" +
					"•  Rival: tus sectores frente a los suyos al cerrar cada vuelta.\n" +
					"•  Duelo: cuando luchas con alguien, el hueco, vuestro historial y su ficha.\n" +
					"•  Undercut: tras parar, en qué puesto quedarás cuando paren los demás.\n" +
					"•  Medallas: antes de la salida, qué te falta en cada desafío.\n" +
					"•  Sucesos: adelantamientos, salidas de pista y vueltas rápidas en directo.\n" +
					"Cada uno se activa o desactiva en Configuración."),
				() => timingDock),
			new Step(L.T("📐  Colócalo a tu gusto"),
				L.T("Cada pantalla es distinta: arrastra las pestañas y cada widget a donde mejor " +
					"te vaya. Puedes cambiarlo cuando quieras en Configuración → Colocar en pantalla.")),
		};
	}

	// ---- ciclo de vida ----------------------------------------------------------

	public void Start()
	{
		// A second Start while active does nothing, so the handlers are never subscribed twice.
		if (IsActive) return;
		IsActive = true;
		_index = 0;
		// Sets the view model's CurrentTab to 0 before the first draw.
		_viewModel.CurrentTab = 0;
		_layer.Visibility = Visibility.Visible;
		// PreviewKeyDown tunnels, so the tour sees keys before the focused control does.
		_window.PreviewKeyDown += OnKeyDown;
		_window.SizeChanged += OnWindowSizeChanged;
		Show();
	}

	/// <summary>Cierra la guía sin lanzar Finished.</summary>
	public void Close()
	{
		// Close can be called repeatedly, and it undoes exactly the subscriptions made in Start.
		if (!IsActive) return;
		IsActive = false;
		_window.PreviewKeyDown -= OnKeyDown;
		_window.SizeChanged -= OnWindowSizeChanged;
		_layer.Children.Clear();
		_layer.Visibility = Visibility.Collapsed;
	}

	private void Finish(bool placeNow)
	{
		// Guards against a second Finish, so Finished is raised at most once per run.
		if (!IsActive) return;
		// Closing before raising Finished lets a handler find the tour inactive and call Start
		// again.
		Close();
		Finished?.Invoke(placeNow);
	}

	/// <summary>
	/// Target bounds are in window coordinates, so a resize needs a full redraw.
	/// </summary>
	private void OnWindowSizeChanged(object sender, SizeChangedEventArgs e) => Show();

	private void Go(int delta)
	{
		// With 17 steps, Go(-1) at index 0 stays at 0 and Go(1) at index 16 stays at 16; both
		// still redraw.
		_index = Math.Clamp(_index + delta, 0, _steps.Count - 1);
		Show();
	}

	private void OnKeyDown(object sender, KeyEventArgs e)
	{
		// Escape ends without placing. Enter and Right advance only before the last step, so Enter
		// there does not finish. Left goes back, clamped at 0.
		switch (e.Key)
		{
			case Key.Escape: Finish(placeNow: false); break;
			case Key.Enter or Key.Right:
				if (_index < _steps.Count - 1) Go(1);
				break;
			case Key.Left: Go(-1); break;
			// Other keys return before Handled is set, so they reach the window's controls as
			// usual.
			default: return;
		}
		// Handled stops the tour's keys from also acting on the focused control.
		e.Handled = true;
	}

	// ---- pintado ----------------------------------------------------------------

	private void Show()
	{
		// Everything is rebuilt from scratch on each call, so old shapes and bubbles must go
		// first.
		_layer.Children.Clear();
		var window = new Rect(0, 0, _window.ActualWidth, _window.ActualHeight);
		var step = _steps[_index];
		// Null when the step has no Target or the element is hidden or has zero width; the hole
		// and ring are then skipped and the bubble is centered.
		var target = TargetBounds(step.Target?.Invoke());

		// Toda la pantalla atenuada salvo el hueco del elemento en curso.
		Geometry hole = new RectangleGeometry(window);
		// The dim Path covers the full window rectangle minus the target rectangle with 6-pixel
		// rounded corners.
		if (target is { } t)
			hole = new CombinedGeometry(GeometryCombineMode.Exclude, hole,
				new RectangleGeometry(t, 6, 6));
		_layer.Children.Add(new System.Windows.Shapes.Path { Data = hole, Fill = Dim });

		if (target is { } r)
		{
			// Uses the same rectangle and corner radius as the hole. IsHitTestVisible false keeps
			// the ring from catching mouse input over the target.
			var ring = new Rectangle
			{
				Width = r.Width, Height = r.Height, RadiusX = 6, RadiusY = 6,
				Stroke = Accent, StrokeThickness = 2,
				IsHitTestVisible = false,
			};
			Canvas.SetLeft(ring, r.Left);
			Canvas.SetTop(ring, r.Top);
			_layer.Children.Add(ring);
		}

		// The bubble is added to the canvas before measuring, and it needs no target.
		var bubble = CreateBubble(step);
		_layer.Children.Add(bubble);

		// Canvas places children without constraining them, so the bubble is measured here with
		// its fixed width and unlimited height to get the height used for placement now.
		bubble.Measure(new Size(BubbleWidth, double.PositiveInfinity));
		var size = bubble.DesiredSize;
		var (left, top) = BubblePosition(target, size, window);
		Canvas.SetLeft(bubble, left);
		Canvas.SetTop(bubble, top);
	}

	/// <summary>El recuadro del elemento en coordenadas de la ventana, o null si el
	/// paso no apunta a nada visible en este momento.</summary>
	private Rect? TargetBounds(FrameworkElement element)
	{
		// Rejects null, hidden and zero-width elements.
		if (element is not { IsVisible: true, ActualWidth: > 0 }) return null;
		var bounds = element.TransformToAncestor(_window)
			.TransformBounds(new Rect(element.RenderSize));
		// Grows each side by 6 pixels: a 100x30 element at (200,10) becomes 112x42 at (194,4).
		bounds.Inflate(6, 6);
		return bounds;
	}

	/// <summary>La burbuja va bajo el elemento explicado si cabe y, si no, encima; los
	/// elementos verticales (la lengüeta de los boxes) se explican a un lado.</summary>
	private static (double X, double Y) BubblePosition(Rect? target, Size size, Rect screen)
	{
		// No target: centered. A 1920x1080 window and a 460x300 bubble give (730, 390).
		if (target is not { } r)
			return ((screen.Width - size.Width) / 2, (screen.Height - size.Height) / 2);

		// Centers the bubble horizontally on the target and keeps it Gap from both sides. Math.Max
		// keeps the upper bound no lower than the lower bound on windows narrower than the bubble
		// plus two gaps, because Math.Clamp throws when min exceeds max.
		var x = Math.Clamp(r.Left + r.Width / 2 - size.Width / 2,
			Gap, Math.Max(Gap, screen.Width - size.Width - Gap));
		// Prefers below the target. With a target bottom at 1000 in a 1080-high window,
		// 1000+14+300 exceeds 1080, so the bubble goes at top-314, but never above Gap.
		var y = r.Bottom + Gap + size.Height <= screen.Height
			? r.Bottom + Gap
			: Math.Max(Gap, r.Top - Gap - size.Height);

		// Un elemento más alto que ancho (la lengüeta junto al borde): la burbuja se
		// pone a su lado.
		if (r.Width < 80 && r.Height > r.Width)
		{
			// Narrow, tall targets get the bubble beside them. A target at Left 1880 gives
			// 1880-14-460=1406, which is not negative, so the bubble goes left; otherwise it goes
			// right.
			x = r.Left - Gap - size.Width >= 0 ? r.Left - Gap - size.Width : r.Right + Gap;
			// Vertically centered on the target, clamped the same way as x above.
			y = Math.Clamp(r.Top + r.Height / 2 - size.Height / 2,
				Gap, Math.Max(Gap, screen.Height - size.Height - Gap));
		}
		return (x, y);
	}

	private Border CreateBubble(Step step)
	{
		// Decides which footer buttons are built.
		var last = _index == _steps.Count - 1;
		var stack = new StackPanel();

		// One-based counter: index 0 of 17 shows "1 / 17".
		stack.Children.Add(new TextBlock
		{
			Text = $"{_index + 1} / {_steps.Count}",
			Foreground = new SolidColorBrush(Color.FromRgb(136, 136, 136)),
			FontSize = 11,
			Margin = new Thickness(0, 0, 0, 4),
		});
		stack.Children.Add(new TextBlock
		{
			Text = step.Title,
			Foreground = Brushes.White,
			FontSize = 17,
			FontWeight = FontWeights.Bold,
			TextWrapping = TextWrapping.Wrap,
			Margin = new Thickness(0, 0, 0, 8),
		});
		var body = new TextBlock
		{
			Text = step.Text,
			Foreground = new SolidColorBrush(Color.FromRgb(221, 221, 221)),
			FontSize = 13,
			LineHeight = 19,
			TextWrapping = TextWrapping.Wrap,
			Margin = new Thickness(0, 0, 0, 16),
		};
		stack.Children.Add(body);

		// Invitación al Discord en el paso de bienvenida.
		if (step.Discord)
		{
			// Only steps flagged Discord get this text and button; in the list above that is the
			// welcome step.
			stack.Children.Add(new TextBlock
			{
				Text = L.T("Únete a nuestro Discord: ahí avisamos de cada versión nueva, salen " +
						   "las medallas y trofeos de la comunidad y te ayudamos si algo falla."),
				Foreground = new SolidColorBrush(Color.FromRgb(221, 221, 221)),
				FontSize = 13,
				LineHeight = 19,
				TextWrapping = TextWrapping.Wrap,
				Margin = new Thickness(0, 0, 0, 10),
			});
			stack.Children.Add(DiscordButton());
		}

		// DockPanel docks children in the order added and the first Right child sits rightmost.
		// LastChildFill false keeps the last button from stretching. On the last step the order
		// from the right is place, finish, back; on other steps it is next, then back.
		var footer = new DockPanel { LastChildFill = false };
		// Skip is left out on the last step, where the finish link does the same.
		if (!last)
		{
			var skip = LinkButton(L.T("Saltar el tour"));
			skip.Click += (_, _) => Finish(placeNow: false);
			DockPanel.SetDock(skip, Dock.Left);
			footer.Children.Add(skip);
		}

		if (last)
		{
			// Al terminar, se ofrece colocarlo ya en pantalla.
			var place = MainButton(L.T("✥  Colocar ahora"));
			place.Click += (_, _) => Finish(placeNow: true);
			DockPanel.SetDock(place, Dock.Right);
			footer.Children.Add(place);

			var done = LinkButton(L.T("Terminar"));
			done.Click += (_, _) => Finish(placeNow: false);
			done.Margin = new Thickness(0, 0, 12, 0);
			DockPanel.SetDock(done, Dock.Right);
			footer.Children.Add(done);
		}
		else
		{
			var next = MainButton(_index == 0 ? L.T("Empezar  →") : L.T("Siguiente  →"));
			// Never built on the last step, so the button always moves forward.
			next.Click += (_, _) => Go(1);
			DockPanel.SetDock(next, Dock.Right);
			footer.Children.Add(next);
		}
		// Back appears only from the second step on, though the Left key at index 0 still redraws.
		if (_index > 0)
		{
			var back = LinkButton(L.T("←  Atrás"));
			back.Click += (_, _) => Go(-1);
			back.Margin = new Thickness(0, 0, 12, 0);
			DockPanel.SetDock(back, Dock.Right);
			footer.Children.Add(back);
		}

		stack.Children.Add(footer);

		return new Border
		{
			Width = BubbleWidth,
			Background = BubbleBackground,
			BorderBrush = Accent,
			BorderThickness = new Thickness(1),
			CornerRadius = new CornerRadius(10),
			Padding = new Thickness(20, 16, 20, 16),
			Child = stack,
			Effect = new DropShadowEffect { BlurRadius = 18, ShadowDepth = 0, Opacity = 0.6 },
		};
	}

	/// <summary>El acceso a Discord con el logo oficial y su color de marca azul blurple.</summary>
	private static Button DiscordButton()
	{
		// Horizontal icon and label used as the button's content.
		var content = new StackPanel { Orientation = Orientation.Horizontal };
		content.Children.Add(new Image
		{
			Source = new System.Windows.Media.Imaging.BitmapImage(
				new Uri("pack://application:,,,/Images/discord_logo.png")),
			Width = 18, Height = 18,
			Margin = new Thickness(0, 0, 8, 0),
		});
		content.Children.Add(new TextBlock
		{
			Text = L.T("Únete a nuestro Discord"),
			FontWeight = FontWeights.SemiBold,
			VerticalAlignment = VerticalAlignment.Center,
		});

		var button = new Button
		{
			Content = content,
			Style = (Style)Application.Current.Resources["QuickButtonStyle"],
			Background = new SolidColorBrush(Color.FromRgb(88, 101, 242)),
			Height = 36,
			Padding = new Thickness(16, 0, 16, 0),
			HorizontalAlignment = HorizontalAlignment.Left,
			Margin = new Thickness(0, 0, 0, 16),
		};
		button.Click += (_, _) =>
		{
			try
			{
				// UseShellExecute lets the shell open the invite with the default handler. Any
				// exception is logged, so a failed launch does not escape the click handler.
				System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
					(DiscordInvite)
				{ UseShellExecute = true });
			}
			catch (Exception ex)
			{
				Services.AppLogger.Log($"[WelcomeTour] No se pudo abrir Discord: {ex.Message}");
			}
		};
		return button;
	}

	// Los botones se recrean en cada paso; las plantillas y los recursos no.
	private static Button MainButton(string text) => new()
	{
		Content = text,
		Style = (Style)Application.Current.Resources["QuickButtonStyle"],
		Height = 32,
		Padding = new Thickness(16, 0, 16, 0),
	};

	/// <summary>Acción secundaria en formato de enlace: transparente, sin borde gris ni
	/// plantilla de Windows.</summary>
	private static Button LinkButton(string text)
	{
		// The label is captured by the hover handlers below, which switch it between white and
		// gray.
		var label = new TextBlock
		{
			Text = text,
			Foreground = new SolidColorBrush(Color.FromRgb(170, 170, 170)),
			FontSize = 13,
		};
		// The custom template drops the default button chrome. Its Transparent background, unlike
		// a null one, still receives mouse hits across the whole button area.
		var button = new Button
		{
			Content = label,
			Background = Brushes.Transparent,
			BorderThickness = new Thickness(0),
			Cursor = System.Windows.Input.Cursors.Hand,
			VerticalAlignment = VerticalAlignment.Center,
			Padding = new Thickness(0),
			Template = TransparentTemplate,
		};
		button.MouseEnter += (_, _) => label.Foreground = Brushes.White;
		button.MouseLeave += (_, _) => label.Foreground =
			new SolidColorBrush(Color.FromRgb(170, 170, 170));
		return button;
	}

	/// <summary>
	/// The template is a transparent Border wrapping a ContentPresenter, which is what renders the
	/// button's Content. It has no template bindings, so Padding and BorderThickness set on the
	/// button do not reach the Border.
	/// </summary>
	private static ControlTemplate CreateTransparentTemplate()
	{
		var template = new ControlTemplate(typeof(Button));
		var border = new FrameworkElementFactory(typeof(Border));
		border.SetValue(Border.BackgroundProperty, Brushes.Transparent);
		border.AppendChild(new FrameworkElementFactory(typeof(ContentPresenter)));
		template.VisualTree = border;
		return template;
	}
}
