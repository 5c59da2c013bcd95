/*
 * Defines a validated business object for one book row and the criteria used to fetch it.
 * Properties are registered in static fields, and a type's slot indexes follow registration order,
 * so registration must finish before the first instance is built. New checks rules at once. Get
 * sends a BookCriteria through the data portal, which reaches DataPortalFetch. Saving reaches
 * DataPortalUpdate, and both data portal methods call MarkOld afterwards.
 */
using System;
using System.Runtime.Serialization;
using JalreZa.Business;
using JalreZa.Business.FieldManager;
using JalreZa.Validation;
using PropertyMetadata = JalreZa.Business.FieldManager.PropertyMetadata;

namespace JalreZa.Example
{
    /// <summary>
    /// A book kept in the example's book table.
    /// </summary>
    [Serializable]
    public sealed class Book : BusinessBase<Book>
    {
        /// <summary>
        /// The Key metadata marks ID as the key; the property has no setter, so callers can only
        /// read it.
        /// </summary>
        public static readonly IPropertyInfo<int> IDProperty = RegisterProperty<int>(p => p.ID, new PropertyMetadata.Key());
        public int ID => GetProperty(IDProperty);

        public static readonly IPropertyInfo<string> TitleProperty = RegisterProperty<string>(p => p.Title);
        public string Title
        {
            get { return GetProperty(TitleProperty); }
            set { SetProperty(TitleProperty, value); }
        }

        public static readonly IPropertyInfo<int> PagesProperty = RegisterProperty<int>(p => p.Pages, "Pages", 1);
        public int Pages
        {
            get { return GetProperty(PagesProperty); }
            set { SetProperty(PagesProperty, value); }
        }

        protected override void AddBusinessRules()
        {
            // Titles must be non-empty and at most 40 characters, and Pages must be at least 1;
            // for example, Pages = 0 breaks the third rule.
            ValidationRules.AddRule(CommonRules.StringRequired, new RuleArgs(TitleProperty));
            ValidationRules.AddRule(CommonRules.StringMaxLength, new CommonRules.MaxLengthRuleArgs(TitleProperty, 40));
            ValidationRules.AddRule(CommonRules.MinValue<int>, new CommonRules.MinValueRuleArgs<int>(PagesProperty, 1));
        }

        public static Book New()
        {
            var book = new Book();
            // Runs the rules right away, so IsValid and BrokenRulesCollection are filled before
            // any property is set.
            book.CheckRules();
            return book;
        }

        public static Book Get(int id)
        {
            return DataPortal.Fetch<Book>(new BookCriteria(id));
        }

        protected override void DataPortalFetch(object criteria)
        {
            // The cast throws unless the portal passes an ICriteria; Get always sends a
            // BookCriteria.
            Fetch("pbook_s", (ICriteria)criteria);
            // Marks the fetched object as already stored rather than new.
            MarkOld();
        }

        protected override void DataPortalUpdate()
        {
            Update("pbook_save");
            // The saved object counts as stored afterwards, so a later save updates rather than
            // inserts.
            MarkOld();
        }

        /// <summary>
        /// Private, so instances come only from New, Get and the serialization constructor below.
        /// </summary>
        private Book()
        {
        }

        private Book(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }

    [Serializable]
    public sealed class BookCriteria : CriteriaBase<BookCriteria>
    {
        public static readonly IPropertyInfo<int> IDProperty = RegisterProperty<int>(p => p.ID);
        public int ID
        {
            get { return ReadProperty(IDProperty); }
            private set { LoadProperty(IDProperty, value); }
        }

        public BookCriteria(int id)
        {
            ID = id;
        }

        private BookCriteria(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
