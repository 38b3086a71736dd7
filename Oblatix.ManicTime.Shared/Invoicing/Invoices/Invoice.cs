namespace Oblatix.ManicTime.Shared.Invoicing.Invoices;

/// <summary>An invoice: who bills whom, its items (quantity times rate, with their taxes), a discount in percent and the payments made.</summary>
public class Invoice
{
	public string InvoiceNumber { get; init; }

	public string Reference { get; init; }

	public DateTime InvoiceDate { get; init; }

	public DateTime DueDate { get; init; }

	/// <summary>The biller's name and address, a line each.</summary>
	public string From { get; init; }

	public InvoiceClient Client { get; init; }

	public InvoiceCurrency Currency { get; init; }

	/// <summary>The currency's symbol after the amount rather than before it.</summary>
	public bool CurrencySignPositionRight { get; init; }

	public InvoiceItem[] Items { get; init; }

	/// <summary>The discount in percent of the subtotal.</summary>
	public decimal Discount { get; init; }

	public InvoicePayment[] Payments { get; init; }

	public string Notes { get; init; }
}

public class InvoiceClient
{
	public string Name { get; init; }

	public string Address { get; init; }
}

public class InvoiceCurrency
{
	public string Symbol { get; init; }

	public int DecimalDigits { get; init; }
}

public class InvoiceItem
{
	public string Name { get; init; }

	public string Notes { get; init; }

	public decimal Quantity { get; init; }

	public decimal Rate { get; init; }

	public InvoiceTax[] Taxes { get; init; }
}

/// <summary>A tax of items, in percent of their amount.</summary>
public class InvoiceTax
{
	public int Id { get; init; }

	public string Name { get; init; }

	public decimal Rate { get; init; }
}

public class InvoicePayment
{
	public decimal Amount { get; init; }
}

/// <summary>The biller's logo image (PNG, JPEG...).</summary>
public class InvoiceLogo
{
	public byte[] FileContents { get; init; }
}
