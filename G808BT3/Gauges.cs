/*
 * Maps gauge model names to UI view types; G812 entries reuse the G808 views.
 */
namespace G808BT3;
public class Gauges
{
	public static readonly Dictionary<string, Type> Known =
		new Dictionary<string, Type>
		{
			{ "G808", typeof(G808Ui) },
			{ "G808W", typeof(G808UiWide) },
			{ "G812", typeof(G808Ui) },
			{ "G812W", typeof(G808UiWide) },
		};
}
