/*
 * Declares marker and option attributes for model properties and classes. Most take no arguments
 * and hold no data, so only their presence on a member counts. The others expose public fields,
 * set as named arguments at the usage site, or a constructor argument.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace Comunes.Models
{
	/// <summary>
	/// Dropdown may only be applied to properties, and only once on each property.
	/// </summary>
	[System.AttributeUsage(System.AttributeTargets.Property, AllowMultiple = false)]
	public class DropdownAttribute : System.Attribute
	{
		public DropdownAttribute()
		{
		}
	}

	/// <summary>
	/// ComboBox declares no AttributeUsage, like several attributes below, so it gets the defaults:
	/// any target, one use per member, inherited by subclasses.
	/// </summary>
	public class ComboBoxAttribute : System.Attribute
	{
		public ComboBoxAttribute()
		{
		}
	}

	public class FinderAttribute : System.Attribute
	{
		public FinderAttribute()
		{
		}
	}

	public class IsPasswordAttribute : System.Attribute
	{
		public IsPasswordAttribute()
		{
		}
	}

	public class IsPrimaryKeyAttribute : System.Attribute
	{
		public IsPrimaryKeyAttribute()
		{
		}
	}

	/// <summary>
	/// The only attribute with a required constructor argument, so each use must give a name, e.g.
	/// [SabioPkGenerator("X")]; Name is read-only afterwards.
	/// </summary>
	[System.AttributeUsage(System.AttributeTargets.Class, AllowMultiple = false)]
	public class SabioPkGeneratorAttribute : System.Attribute
	{
		public string Name { get; }

		public SabioPkGeneratorAttribute(string name)
		{
			Name = name;
		}

	}

	public class IsForeignKeyAttribute : System.Attribute
	{
		/// <summary>
		/// Tabla and Campo are public fields, so they are set as named arguments, as in
		/// [IsForeignKey(Tabla = "T", Campo = "C")]; both default to empty strings.
		/// </summary>
		public string Tabla = "";
		public string Campo = "";

		public IsForeignKeyAttribute()
		{
		}
	}

	public class EditButtonAttribute : System.Attribute
	{
		public string idButton = "";
		public string Text = "";
		public string ToolTip = "";

		public EditButtonAttribute()
		{
		}
	}

	public class LinkAttribute : System.Attribute
	{
		/// <summary>
		/// ModoBoton and SoloTexto both default to false when not named at the usage site; the four
		/// string options default to empty.
		/// </summary>
		public bool ModoBoton = false;
		public bool SoloTexto = false;
		public string idButton = "";
		public string Text = "";
		public string ToolTip = "";
		public string StyleCss = "";

		public LinkAttribute()
		{
		}
	}

	public class DeleteButtonAttribute : System.Attribute
	{
		public string idButton = "";
		public string Text = "";
		public string ToolTip = "";

		public DeleteButtonAttribute()
		{
		}
	}
	/// <summary>
	/// EsVisible has no Attribute suffix, so the class name is used as is in [EsVisible]. It is
	/// restricted to properties, once each.
	/// </summary>
	[System.AttributeUsage(System.AttributeTargets.Property, AllowMultiple = false)]
	public class EsVisible : System.Attribute
	{
		public EsVisible()
		{
			
		}
	}

	[System.AttributeUsage(System.AttributeTargets.Property, AllowMultiple = false)]
	public class Invisible : System.Attribute
	{
		public Invisible()
		{
		}
	}

	public class PlaceHolderAttribute : System.Attribute
	{
		public string Text = "";

		public PlaceHolderAttribute()
		{
		}
	}
}
