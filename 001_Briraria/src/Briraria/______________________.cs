using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace Briraria;

internal static class БезопасностьИсполнения
{
    /// <summary>
    /// Keys each window to its own overlay without keeping the window alive after it is closed.
    /// </summary>
    private static readonly ConditionalWeakTable<Window, Валидатор> _состояния = new();

    public static void Текст(Window родитель, string текст)
    {
        var контейнер = ПолучитьКонтейнер(родитель);
        if (!_состояния.TryGetValue(родитель, out var состояние))
        {
            состояние = new Валидатор(родитель);
            _состояния.Add(родитель, состояние);
        }

        // A control can have only one parent, so the overlay is attached only on first use or
        // after removal.
        if (состояние.Корень.Parent == null)
            контейнер.Children.Add(состояние.Корень);

        состояние.Показать(контейнер, текст, показатьПовтор: true);
    }

    public static void Ссылка(Window родитель, string ссылка)
    {
        var контейнер = ПолучитьКонтейнер(родитель);
        if (!_состояния.TryGetValue(родитель, out var состояние))
        {
            состояние = new Валидатор(родитель);
            _состояния.Add(родитель, состояние);
        }

        if (состояние.Корень.Parent == null)
            контейнер.Children.Add(состояние.Корень);

        состояние.Показать(контейнер, ссылка, показатьПовтор: false);
    }

    /// <summary>
    /// Hides and unlocks but keeps the overlay attached and registered, so the next show reuses it.
    /// </summary>
    public static void Скрыть(Window родитель)
    {
        if (!_состояния.TryGetValue(родитель, out var состояние))
            return;

        состояние.Корень.IsVisible = false;
        состояние.Разблокировать();
    }

    public static void Удалить(Window родитель)
    {
        if (!_состояния.TryGetValue(родитель, out var состояние))
            return;

        состояние.Корень.IsVisible = false;
        состояние.Разблокировать();
        // Unlocking comes first so the recorded controls get their prior state back before the
        // overlay is detached.
        if (состояние.Корень.Parent is Panel панель)
            панель.Children.Remove(состояние.Корень);
        _состояния.Remove(родитель);
    }

    /// <summary>
    /// The overlay has to be a sibling of the content. A window whose content is not a panel gets
    /// that content wrapped in a Grid, which stacks both in one cell.
    /// </summary>
    private static Panel ПолучитьКонтейнер(Window родитель)
    {
        if (родитель.Content is Panel панель)
            return панель;

        var контейнер = new Grid();
        var старое = родитель.Content;
        // The old content must leave the window before the Grid can take it as a child.
        родитель.Content = контейнер;
        if (старое != null)
        {
            if (старое is Control управляющий)
                контейнер.Children.Add(управляющий);
            else
                контейнер.Children.Add(new ContentControl { Content = старое, HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Stretch });
        }

        return контейнер;
    }

    /// <summary>
    /// Holds one window's overlay and the enabled state of each control it turned off.
    /// </summary>
    private sealed class Валидатор
    {
        private readonly List<(Control контрол, bool была)> _выключенные = [];
        private bool _заблокировано;
        private readonly TextBlock _заметка;
        private readonly Button Кнопка;
        private readonly Button ПовторКнопка;
        private bool? _показатьПовтор;
        private readonly TextBlock _ссылка;

        public Валидатор(Window родитель)
        {
            _заметка = new TextBlock
            {
                FontSize = 24,
                FontWeight = FontWeight.SemiBold,
                TextAlignment = TextAlignment.Center,
                Foreground = new SolidColorBrush(Color.FromUInt32(0xFF0B2420)),
                HorizontalAlignment = HorizontalAlignment.Center
            };

            Кнопка = new Button
            {
                Content = Перевод.Ок,
                HorizontalAlignment = HorizontalAlignment.Center,
                Padding = new Thickness(18, 8)
            };
            Кнопка.Click += (_, _) => родитель.Close();

            ПовторКнопка = new Button
            {
                Content = Перевод.ПовториПопытку,
                HorizontalAlignment = HorizontalAlignment.Center,
                Padding = new Thickness(18, 8),
                IsVisible = false
            };

            _ссылка = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                TextAlignment = TextAlignment.Center,
                FontSize = 22,
                FontWeight = FontWeight.Bold,
                Foreground = new SolidColorBrush(Color.FromUInt32(0xFFB91C1C)),
                MaxWidth = 720,
                Margin = new Thickness(24),
                HorizontalAlignment = HorizontalAlignment.Center
            };

            Корень = new Border
            {
                Background = new SolidColorBrush(Color.FromUInt32(0xFFE9E7E0)),
                IsVisible = false,
                IsHitTestVisible = true,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch,
                ZIndex = 100,
                Child = new StackPanel
                {
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    Spacing = 16,
                    Children = { _заметка, _ссылка, Кнопка, ПовторКнопка }
                }
            };
            // Unlocks but keeps the overlay attached for later calls.
            ПовторКнопка.Click += (_, _) =>
            {
                Проверка.Повторить();
                Корень.IsVisible = false;
                Разблокировать();
            };
        }

        public Border Корень { get; }

        public void Показать(Panel контейнер, string ссылка, bool показатьПовтор)
        {
            // A repeated call with the same text and form does nothing, so it neither logs nor
            // locks again.
            if (Корень.IsVisible && _ссылка.Text == ссылка && _показатьПовтор == показатьПовтор)
                return;

            _показатьПовтор = показатьПовтор;
            _заметка.Text = показатьПовтор ? Перевод.ПроцессНеНайден() : Перевод.ФлажокБезопасен();
            _ссылка.Text = ссылка;
            Кнопка.IsVisible = !показатьПовтор;
            ПовторКнопка.IsVisible = показатьПовтор;
            Корень.IsVisible = true;
            Заблокировать(контейнер);
            // Keeps the overlay above sibling controls.
            Корень.ZIndex = 100;

            System.Diagnostics.Trace.TraceWarning(ссылка);
        }

        public void Заблокировать(Panel контейнер)
        {
            // A second lock would record already disabled controls as disabled, and unlocking
            // would then leave them off.
            if (_заблокировано)
                return;

            // Only direct children are switched off. The overlay is skipped so its buttons stay
            // usable.
            foreach (Control контрол in контейнер.Children)
            {
                if (контрол == Корень)
                    continue;

                _выключенные.Add((контрол, контрол.IsEnabled));
                контрол.IsEnabled = false;
            }
            _заблокировано = true;
        }

        public void Разблокировать()
        {
            if (!_заблокировано)
                return;

            foreach (var (контрол, была) in _выключенные)
                контрол.IsEnabled = была;
            _выключенные.Clear();
            _заблокировано = false;
        }
    }
}
