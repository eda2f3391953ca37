// Stand-in for TextMesh Pro (TMPro): text components that keep their text, size and colors, and the
// dropdown with its options. Nothing is drawn.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
	public struct VertexGradient
	{
		public Color topLeft;
		public Color topRight;
		public Color bottomLeft;
		public Color bottomRight;
	}

	public class TMP_Text : MaskableGraphic
	{
		[SerializeField] protected string m_text = "";
		[SerializeField] protected float m_fontSize = 36f;
		[SerializeField] protected bool m_enableVertexGradient;
		[SerializeField] protected VertexGradient m_fontColorGradient;

		public virtual string text
		{
			get { return m_text; }
			set { m_text = value; }
		}

		public float fontSize
		{
			get { return m_fontSize; }
			set { m_fontSize = value; }
		}

		public bool enableVertexGradient
		{
			get { return m_enableVertexGradient; }
			set { m_enableVertexGradient = value; }
		}

		public VertexGradient colorGradient
		{
			get { return m_fontColorGradient; }
			set { m_fontColorGradient = value; }
		}
	}

	public class TextMeshProUGUI : TMP_Text
	{
	}

	public class TextMeshPro : TMP_Text
	{
	}

	public class TMP_Dropdown : Selectable
	{
		[SerializeField] private List<string> m_Options = new List<string>();
		[SerializeField] private int m_Value;

		// The list is never opened here.
		public bool IsExpanded
		{
			get { return false; }
		}

		/// <summary>
		/// Unlike TMP_Dropdown, setting value here raises no onValueChanged.
		/// </summary>
		public int value
		{
			get { return m_Value; }
			set { m_Value = m_Options.Count == 0 ? 0 : System.Math.Clamp( value, 0, m_Options.Count - 1 ); }
		}

		public void AddOptions( List<string> options )
		{
			m_Options.AddRange( options );
		}

		public void ClearOptions()
		{
			m_Options.Clear();
			m_Value = 0;
		}

		/// <summary>
		/// Empty here; TMP_Dropdown updates its caption to the selected option.
		/// </summary>
		public void RefreshShownValue()
		{
		}
	}
}
