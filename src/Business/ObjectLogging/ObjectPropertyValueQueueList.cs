/*
 * Holds a batch of object property values and writes it through IPersister in one call. Items are
 * added with AddNew. Update then runs EnsureValues, which replaces the value of each item flagged
 * UseValueProvider with the result of a per-property query. Update next picks the format from the
 * "ObjectPropertyValueQueueMode" setting: an XML string sent to pObjectHistoryValueQueue_I, or a
 * DataTable sent to pObjectHistoryValueQueue_Direct_I.
 */
using JalreZa.Components;
using JalreZa.Data;
using JalreZa.Services;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Xml.Linq;

namespace JalreZa.Business.ObjectLogging
{
    /// <summary>
    /// <para>Namespace: JalreZa.Business.ObjectLogging</para>
    /// <para>Module: JalreZa.Business.dll</para>
    /// <para>Classe: ObjectPropertyValueQueueList</para>
    /// <para>Description: Lista de propriedades de objetos.</para>
    /// </summary>
    public sealed class ObjectPropertyValueQueueList : List<ObjectPropertyValueQueue>
    {
        /// <summary>
        /// <para>Description: Construtor da Classe.</para>
        /// </summary>
        public ObjectPropertyValueQueueList() : base()
        {
        }

        /// <summary>
        /// <para>Description: Construtor da Classe.</para>
        /// </summary>
        /// <param name="capacity">Capacidade inicial.</param>
        public ObjectPropertyValueQueueList(int capacity) : base(capacity)
        {
        }

        /// <summary>
        /// <para>Description: Adiciona um item na lista.</para>
        /// </summary>
        /// <param name="idObject">ID do objeto.</param>
        /// <param name="objectPropertyCode">Codigo da propriedade do objeto.</param>
        /// <param name="value">Valor da propriedade do objeto.</param>
        /// <returns>Item adicionado na lista.</returns>
        public ObjectPropertyValueQueue AddNew(int idObject, string objectPropertyCode, object value, bool useValueProvider = false)
        {
            // The item is both appended to this list and returned, so the caller can still change
            // it before Update runs.
            var item = ObjectPropertyValueQueue.New(idObject, objectPropertyCode, value, useValueProvider);
            Add(item);
            return item;
        }

        /// <summary>
        /// The dial and the persister are created lazily and at most once per call. So neither is
        /// fetched when no item uses a value provider.
        /// </summary>
        private void EnsureValues()
        {
            ObjectPropertyDial opDial = null;
            IPersister persister = null;
            foreach (var value in this.Where(i => i.UseValueProvider))
            {
                opDial = opDial ?? (ObjectPropertyDial)ToolSupport.GetDial("ObjectPropertyX");
                // A code with no dial entry gives a null entry, and therefore a null provider.
                // That item keeps the value it already has.
                var entry = opDial.GetEntry("Code", value.ObjectPropertyCode);
                var valueProvider = entry?.ValueProvider;
                if (!string.IsNullOrEmpty(valueProvider))
                {
                    // The provider query gets only the item's object ID as its parameter.
                    var parameters = new DataMap { { "IDObject", value.IDObject } };
                    var mappings = new DataMapping[] { ("Value", typeof(object)) };
                    persister = persister ?? ServiceProvider.GetService<IPersister>();
                    var resultList = persister.Fetch(valueProvider, mappings, parameters);
                    // Only the "Value" column of the first returned row is used. An empty result
                    // sets the value to null, replacing whatever was queued.
                    value.Value = resultList.Length > 0 ? resultList[0]["Value"] : null;
                }
            }
        }

        private DataTable ToDataTable()
        {
            // The columns are IDObject, ObjectPropertyCode and Value, in that order, and rows are
            // added positionally to match them.
            var dt = new DataTable("dtObjectPropertyValueQueue");
            dt.Columns.Add("IDObject", typeof(int));
            dt.Columns.Add("ObjectPropertyCode", typeof(string));
            dt.Columns.Add("Value", typeof(string));
            foreach (var value in this)
            {
                dt.Rows.Add(value.IDObject, value.ObjectPropertyCode, value.Value);
            }
            return dt;
        }

        private string ToXml()
        {
            // There is one Property element per item under an Object root. For example, item (5,
            // "AB", "x") becomes a Property element with Code="AB" and IDObject="5" and the text
            // x. A null value gives an element with no text.
            var doc = new XDocument(
                        new XElement("Object",
                           from i in this
                           select new XElement("Property",
                                 new XAttribute("Code", i.ObjectPropertyCode),
                                 new XAttribute("IDObject", i.IDObject),
                                 i.Value?.ToString()
                              )
                        )
                     );
            return doc.ToString();
        }

        internal void Update(int idUser)
        {
            // Values must be resolved first, because both formats read Value when they are built.
            this.EnsureValues();
            // The mode defaults to "Table" when unset. Only the exact string "XML" selects the XML
            // path, and any other value uses the table path.
            if (ApplicationContext.ConfigurationManager.GetValue<string>("ObjectPropertyValueQueueMode", "Table") == "XML")
            {
                var xmlString = this.ToXml();
                if (!string.IsNullOrEmpty(xmlString))
                {
                    var persister = ServiceProvider.GetService<IPersister>();
                    var parameters = new DataMap
                    {
                        { "IDUser", idUser },
                        { "Values", xmlString }
                    };
                    persister.Execute("pObjectHistoryValueQueue_I", parameters, 300);
                }
            }
            else
            {
                var dt = this.ToDataTable();
                // The table path skips the database call when the list is empty.
                if (dt.Rows.Count > 0)
                {
                    var persister = ServiceProvider.GetService<IPersister>();
                    var parameters = new DataMap
                    {
                        { "IDUser", idUser },
                        { "ObjectPropertyValueQueueTable", dt  }
                    };
                    persister.Execute("pObjectHistoryValueQueue_Direct_I", parameters, 300);
                }
            }
        }
    }
}
