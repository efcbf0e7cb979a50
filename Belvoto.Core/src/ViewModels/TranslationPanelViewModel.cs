/*
 * Holds the state of a translation callout panel whose content switches between progress,
 * translated items and messages. ShowProgress, ShowResult and ShowMessage each replace the content
 * and drop any offered message action. A message action is offered with a callback, marked working
 * when performed, and set back to idle on failure while the message title is kept. Layout sizes
 * the callout and stores its arrow edge and offset for binding.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Belvoto.Core.Logic;
using Belvoto.Core.Models;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Belvoto.Core.ViewModels;

public sealed partial class TranslationPanelViewModel : ObservableObject
{
	public sealed record Item(int Id, string Text, string? Original);

	public abstract record PanelContent
	{
		/// <summary>
		/// The private constructor limits subclasses to the nested records.
		/// </summary>
		private PanelContent()
		{
		}

		public sealed record Progress(string Label) : PanelContent;

		public sealed record Items(IReadOnlyList<Item> List) : PanelContent
		{
			/// <summary>
			/// Default record equality would compare the list by reference, so this compares
			/// elements in order instead.
			/// </summary>
			public bool Equals(Items? other)
			{
				return other is not null && List.SequenceEqual(other.List);
			}

			/// <summary>
			/// Count is the same for any two lists that compare equal, so equal values share a
			/// hash.
			/// </summary>
			public override int GetHashCode()
			{
				return List.Count;
			}
		}

		public sealed record Message(string Title, string Detail) : PanelContent;
	}

	public sealed record MessageAction(string Title, string WorkingTitle, bool IsWorking = false);

	public const double Width = 380;
	public const double MaxHeight = 460;

	public const double CornerRadius = 10;

	public const double ArrowDepth = 8;

	public const double ArrowHalfWidth = 9;

	public const string CloseButtonLabel = "Close";

	public const string TranslationTitle = "Translation";

	private readonly Action _onClose;

	private Action? _onMessageAction;

	/// <summary>
	/// Each ShowCopied call increments this, and only the newest call may clear the flag. With
	/// calls at 0 ms and 1000 ms, the first wakes at 1500 ms with token 1 against 2, so the flag
	/// stays set until 2500 ms.
	/// </summary>
	private int _copiedToken;

	public SelectionResult Selection { get; }

	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(HeaderTitle))]
	[NotifyPropertyChangedFor(nameof(IsWorking))]
	public partial PanelContent Content { get; private set; }

	[ObservableProperty]
	public partial MessageAction? Action { get; private set; }

	[ObservableProperty]
	public partial PanelLayout.ArrowEdge? ArrowEdge { get; private set; }

	[ObservableProperty]
	public partial double ArrowOffset { get; private set; }

	[ObservableProperty]
	public partial bool ShowsCopied { get; private set; }

	public async Task ShowCopied(int milliseconds = 1500)
	{
		int token = ++_copiedToken;
		ShowsCopied = true;
		await Task.Delay(milliseconds);
		if (token == _copiedToken)
		{
			ShowsCopied = false;
		}
	}

	public string HeaderTitle
	{
		get
		{
			if (!(Content is PanelContent.Message message))
			{
				return TranslationTitle;
			}
			return message.Title;
		}
	}

	public bool IsWorking => Content is PanelContent.Progress;

	public TranslationPanelViewModel(SelectionResult selection, string progress, Action? onClose = null)
	{
		Selection = selection;
		_onClose = onClose ?? delegate
		{
		};
		Content = new PanelContent.Progress(progress);
	}

	public void ShowProgress(string label)
	{
		ClearMessageAction();
		Content = new PanelContent.Progress(label);
	}

	public void OfferMessageAction(string title, string workingTitle, Action perform)
	{
		Action = new MessageAction(title, workingTitle);
		_onMessageAction = perform;
	}

	public void PerformMessageAction()
	{
		MessageAction? action = Action;
		// Skipping while working keeps repeated taps from invoking the callback twice.
		if (action != null && !action.IsWorking)
		{
			Action = action with
			{
				IsWorking = true
			};
			_onMessageAction?.Invoke();
		}
	}

	public void MessageActionFailed(string detail)
	{
		// This only applies while a message is shown. It rebuilds that message with the same title
		// and the new detail.
		if (Action != null && Content is PanelContent.Message { Title: var title })
		{
			Action = Action with
			{
				IsWorking = false
			};
			Content = new PanelContent.Message(title, detail);
		}
	}

	private void ClearMessageAction()
	{
		Action = null;
		_onMessageAction = null;
	}

	public void ShowResult(IReadOnlyList<TranslatedBlock> translated)
	{
		ClearMessageAction();
		// Each item's Id is its block index, and Original is set only for blocks that were
		// translated.
		Content = ((translated.Count == 0) ? new PanelContent.Message("No text found", "Belvoto could not read any text in the selected area.") : new PanelContent.Items(translated.Select((b, i) => new Item(i, b.Text, b.WasTranslated ? b.Block.Text : null)).ToList()));
	}

	public void ShowMessage(string title, string detail)
	{
		ClearMessageAction();
		Content = new PanelContent.Message(title, detail);
	}

	public void Close()
	{
		_onClose();
	}

	public DipRect Layout(double contentHeight, double scale)
	{
		MonitorInfo monitor = Selection.Monitor;
		// The height is clamped first, so 600 becomes 460. The selection and work area are
		// converted to monitor-local DIPs before placement.
		PanelLayout.Callout callout = PanelLayout.CalloutFor(Width, Math.Min(contentHeight, MaxHeight), Geometry.ToLocalDips(Selection.Rect, monitor, scale), PanelLayout.BelowPill(Geometry.ToLocalDips(monitor.WorkArea, monitor, scale)), 12.0, ArrowDepth, ArrowHalfWidth, CornerRadius);
		ArrowEdge = callout.Arrow;
		ArrowOffset = callout.ArrowOffset;
		return callout.Frame;
	}
}
