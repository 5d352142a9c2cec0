namespace AiCode.Core;

/// <summary>Чат в списке слева.</summary>
public class ChatInfo
{
	public long Id { get; set; }
	public string Title { get; set; } = "";
	/// <summary>Время последнего изменения, Unix-секунды.</summary>
	public long Updated { get; set; }
	/// <summary>Агент сейчас работает в этом чате.</summary>
	public bool Running { get; set; }
}
