using System.Collections.Generic;

namespace WelviRio.Model
{
    /// <summary>
    /// One copy of a template element: the placeholders replaced in it and the repeaters nested in it.
    /// </summary>
    public class RepeaterItem
    {
        public List<PlaceHolder> PlaceHolders { get; } = new List<PlaceHolder>();
        public List<Repeater> Repeaters { get; } = new List<Repeater>();

        public Repeater AddRepeater(string id)
        {
            var repeater = new Repeater(id);
            Repeaters.Add(repeater);
            return repeater;
        }

        public void AddPlaceholder(string id, string value)
        {
            PlaceHolders.Add(new PlaceHolder(id, value));
        }
    }

    /// <summary>
    /// The template element with this id is copied once for each item.
    /// </summary>
    public class Repeater
    {
        public Repeater(string id)
        {
            Id = id;
        }

        public string Id { get; }
        public List<RepeaterItem> Items { get; } = new List<RepeaterItem>();

        public RepeaterItem AddItem()
        {
            var item = new RepeaterItem();
            Items.Add(item);
            return item;
        }

        public RepeaterItem AddItem(params PlaceHolder[] placeHolders)
        {
            var item = AddItem();
            item.PlaceHolders.AddRange(placeHolders);
            return item;
        }
    }

    /// <summary>
    /// Text in the template that is replaced by Value.
    /// </summary>
    public class PlaceHolder
    {
        public PlaceHolder(string id, string value)
        {
            Id = id;
            Value = value;
        }

        public PlaceHolder(string id, string format, params object[] args)
            : this(id, string.Format(format, args))
        {
        }

        public string Id { get; }
        public string Value { get; }
    }
}
