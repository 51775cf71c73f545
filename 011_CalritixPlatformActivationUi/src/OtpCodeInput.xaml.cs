/*
 * Splits a six-digit code across six text boxes and exposes it as one two-way bindable Code
 * string. Box edits rebuild Code from all box texts, while Code changes from a binding or a paste
 * are written back into the boxes; the shared isSyncing flag stops each path from triggering the
 * other. Focus moves forward after a digit, back on Backspace in an empty box, and with the arrow
 * keys.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Calritix.Platform.Activation.Ui;

public partial class OtpCodeInput : UserControl
{
	/// <summary>
	/// Binds two-way by default, so box edits flow back to the bound source without setting a
	/// binding mode.
	/// </summary>
	public static readonly DependencyProperty CodeProperty = DependencyProperty.Register("Code", typeof(string), typeof(OtpCodeInput), new FrameworkPropertyMetadata(string.Empty, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnCodePropertyChanged));

	private readonly TextBox[] boxes;

	private bool isSyncing;

	public string Code
	{
		get
		{
			return (string)GetValue(CodeProperty);
		}
		set
		{
			SetValue(CodeProperty, value);
		}
	}

	public OtpCodeInput()
	{
		InitializeComponent();
		boxes = new TextBox[6] { Digit0, Digit1, Digit2, Digit3, Digit4, Digit5 };
		for (int i = 0; i < boxes.Length; i++)
		{
			// Copied per iteration so each handler captures its own box index.
			int index = i;
			boxes[i].TextChanged += delegate
			{
				OnBoxTextChanged(index);
			};
			boxes[i].PreviewKeyDown += delegate(object _, KeyEventArgs e)
			{
				OnBoxPreviewKeyDown(index, e);
			};
			boxes[i].PreviewTextInput += delegate(object _, TextCompositionEventArgs e)
			{
				OnBoxPreviewTextInput(e);
			};
			boxes[i].GotFocus += delegate
			{
				boxes[index].SelectAll();
			};
			boxes[i].PreviewMouseLeftButtonDown += delegate(object _, MouseButtonEventArgs e)
			{
				OnBoxPreviewMouseDown(index, e);
			};
			DataObject.AddPastingHandler(boxes[i], OnPaste);
		}
	}

	private static void OnCodePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
	{
		if (d is OtpCodeInput otpCodeInput)
		{
			otpCodeInput.SyncBoxesFromCode((string)e.NewValue ?? string.Empty);
		}
	}

	private void SyncBoxesFromCode(string code)
	{
		// Skips when Code is being set from the boxes, so box texts are not rewritten in the
		// middle of an edit.
		if (isSyncing)
		{
			return;
		}
		isSyncing = true;
		try
		{
			for (int i = 0; i < boxes.Length; i++)
			{
				// Characters beyond six are dropped and missing positions clear their box; for
				// example, "12" fills boxes 0 and 1 and empties the rest.
				string digit = ((i < code.Length) ? code[i].ToString() : string.Empty);
				if (boxes[i].Text != digit)
				{
					boxes[i].Text = digit;
				}
			}
		}
		finally
		{
			isSyncing = false;
		}
	}

	private void OnBoxTextChanged(int index)
	{
		if (!isSyncing)
		{
			isSyncing = true;
			try
			{
				Code = string.Concat(boxes.Select((TextBox b) => b.Text));
			}
			finally
			{
				isSyncing = false;
			}
			if (boxes[index].Text.Length == 1 && index < boxes.Length - 1)
			{
				boxes[index + 1].Focus();
			}
		}
	}

	private void OnBoxPreviewKeyDown(int index, KeyEventArgs e)
	{
		if (e.Key == Key.Back && boxes[index].Text.Length == 0 && index > 0)
		{
			boxes[index - 1].Focus();
			e.Handled = true;
		}
		else if (e.Key == Key.Left && index > 0)
		{
			boxes[index - 1].Focus();
			e.Handled = true;
		}
		else if (e.Key == Key.Right && index < boxes.Length - 1)
		{
			boxes[index + 1].Focus();
			e.Handled = true;
		}
	}

	private static void OnBoxPreviewTextInput(TextCompositionEventArgs e)
	{
		// Only a single digit character may be typed.
		if (e.Text.Length != 1 || !char.IsDigit(e.Text[0]))
		{
			e.Handled = true;
		}
	}

	private void OnBoxPreviewMouseDown(int index, MouseButtonEventArgs e)
	{
		if (!boxes[index].IsFocused)
		{
			boxes[index].Focus();
			e.Handled = true;
		}
	}

	private void OnPaste(object sender, DataObjectPastingEventArgs e)
	{
		if (e.DataObject.GetDataPresent(DataFormats.Text))
		{
			// Non-digits are stripped first, so "12-34" pastes as "1234".
			string text = new string(((string)e.DataObject.GetData(DataFormats.Text)).Where(char.IsDigit).ToArray());
			if (text.Length != 0)
			{
				e.CancelCommand();
				string pastedCode = ((text.Length > boxes.Length) ? text.Substring(0, boxes.Length) : text);
				Code = pastedCode;
				// Focus lands after the last pasted digit, capped at the last box: pasting "123"
				// focuses box 3, and pasting "1234567" keeps six digits and focuses box 5.
				int focusIndex = Math.Min(pastedCode.Length, boxes.Length - 1);
				boxes[focusIndex].Focus();
			}
		}
	}
}
