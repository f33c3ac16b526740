/*
 * Copies property values between stored models and API resources by pairing properties that have
 * the same name, ignoring case. Create reflects over both types once and turns each pair into
 * compiled getter and setter delegates, plus flags read from attributes on the resource property.
 * The generic subclass lets callers drop pairs, allow merging into existing dictionaries and run a
 * callback after mapping. The three copy methods walk the shared mapping list and send each
 * allowed pair through Assign. Assign cleans up strings, converts types and hands off to the
 * accessor, which fills collections in place rather than replacing them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using Octopus.Platform.Documents.Model;
using Octopus.Platform.Model;
using Octopus.Platform.Util;
using Octopus.Client.Model;

namespace Octopus.Platform.Web
{
    public abstract class ResourceMapping
    {
        private readonly Type modelType;
        private readonly Type resourceType;
        /// <summary>
        /// Built once by Create and then shortened by RemoveMapping; every later copy, in either
        /// direction, walks this same list.
        /// </summary>
        private readonly List<PropertyMapping> mappings = new List<PropertyMapping>();

        protected ResourceMapping(Type modelType, Type resourceType)
        {
            this.modelType = modelType;
            this.resourceType = resourceType;
        }

        /// <summary>
        /// Only resource properties with a same-named model property, compared ignoring case, get a
        /// mapping. For example, resource Name pairs with model name, while a resource property
        /// with no model counterpart is dropped. ToDictionary throws if the model has two
        /// properties whose names differ only by case.
        /// </summary>
        public static ResourceMapping<TResource, TModel, TContext> Create<TResource, TModel, TContext>()
        {
            var resourceType = typeof (TResource);
            var modelType = typeof (TModel);
            var resourceProperties = resourceType.GetProperties();
            var modelProperties = modelType.GetProperties().ToDictionary(k => k.Name, k => k,
                StringComparer.OrdinalIgnoreCase);
            var mappings = resourceProperties
                .Select(resourceProperty => new
                {
                    resourceProperty,
                    modelProperty =
                        modelProperties.ContainsKey(resourceProperty.Name) ? modelProperties[resourceProperty.Name] : null
                })
                .Where(a => a.modelProperty != null)
                .Select(a => new PropertyMapping
                {
                    Name = a.resourceProperty.Name,
                    ModelProperty = CreateAccessor(a.modelProperty),
                    CanWriteModel = a.modelProperty.GetAccessors(false).Any(f => f.Name.StartsWith("set")) ||
                                    a.modelProperty.PropertyType == typeof (ReferenceCollection) ||
                                    typeof (IList).IsAssignableFrom(a.modelProperty.PropertyType) ||
                                    a.modelProperty.PropertyType == typeof (NamedReferenceItemCollection),
                    ResourceProperty = CreateAccessor(a.resourceProperty),
                    CanWriteResource = a.resourceProperty.GetAccessors(false).Any(f => f.Name.StartsWith("set")) ||
                                       a.resourceProperty.PropertyType == typeof (ReferenceCollection) ||
                                       typeof (IList).IsAssignableFrom(a.resourceProperty.PropertyType) ||
                                       a.resourceProperty.PropertyType == typeof (NamedReferenceItemCollection),
                    IsWriteable = HasAttribute<WriteableAttribute>(a.resourceProperty),
                    IsWriteableOnCreate = HasAttribute<WriteableOnCreateAttribute>(a.resourceProperty),
                    IsNotReadable = HasAttribute<NotReadableAttribute>(a.resourceProperty),
                    IsTrimmed = HasAttribute<TrimAttribute>(a.resourceProperty),
                    IsNormalized = HasAttribute<NormalizeAttribute>(a.resourceProperty) || HasAttribute<SquidAttribute>(a.resourceProperty),
                    IsToUpper = HasAttribute<SquidAttribute>(a.resourceProperty),
                    IsId = string.Equals(a.resourceProperty.Name, "Id", StringComparison.OrdinalIgnoreCase)
                })
                .ToList();

            var mapping = new ResourceMapping<TResource, TModel, TContext>();
            mapping.mappings.AddRange(mappings);
            return mapping;
        }

        /// <summary>
        /// The lookup is exact and case-sensitive on the resource property name, and it returns
        /// null when no mapping has that name.
        /// </summary>
        protected PropertyMapping GetMapping(string propertyName)
        {
            return mappings.SingleOrDefault(v => v.Name == propertyName);
        }

        /// <summary>
        /// Throws InvalidOperationException when the name is unknown, so removing the same property
        /// twice fails the second time.
        /// </summary>
        public void RemoveMapping(string propertyName)
        {
            var mapping = GetMapping(propertyName);
            if (mapping == null)
            {
                throw new InvalidOperationException("No mapping is defined for the property: " + propertyName);
            }
            mappings.Remove(mapping);
        }

        /// <summary>
        /// Runs lazily, so nothing is checked until the result is enumerated. It yields one message
        /// for each resource property marked writeable, either on create or always, whose model
        /// side can't be written.
        /// </summary>
        public IEnumerable<string> ValidateMappings()
        {
            foreach (var mapping in mappings)
            {
                if (mapping.IsWriteableOnCreate || mapping.IsWriteable)
                {
                    if (!mapping.CanWriteModel)
                    {
                        yield return string.Format(
                            "Invalid mapping: property {0} on resource {1} allows writes, but the same property on model {2} is has no public setter.",
                            mapping.Name, resourceType.Name, modelType.Name);
                    }
                }
            }
        }

        /// <summary>
        /// Mappings flagged IsDetailed are copied only when detailed is true, and NotReadable
        /// properties are never copied out. No trim, upper-case or normalize flags apply in this
        /// direction, but Assign still converts when the two property types differ.
        /// </summary>
        public virtual void ModelToResource(object model, object resource, object context, bool detailed)
        {
            foreach (var mapping in mappings)
            {
                if (!mapping.IsDetailed || detailed)
                {
                    if (mapping.CanWriteResource && !mapping.IsNotReadable)
                    {
                        Assign(model, resource, mapping.Name, mapping.ModelProperty, mapping.ResourceProperty, false,
                            false, false, false);
                    }
                }
            }

            // Audit fields come from the document metadata rather than from mapped properties.
            // They are copied only when the model is an IDocument and the resource an
            // IAuditedResource; otherwise the method stops here.
            var modelAsDocument = model as IDocument;
            var resourceAsVersioned = resource as IAuditedResource;
            if (modelAsDocument == null || resourceAsVersioned == null)
                return;

            var metadata = modelAsDocument.GetMetadata();
            resourceAsVersioned.LastModifiedBy = metadata.LastModifiedBy;
            resourceAsVersioned.LastModifiedOn = metadata.LastModifiedOn;
        }

        /// <summary>
        /// Used for updates. Only Writeable properties are copied, so a WriteableOnCreate property
        /// keeps its stored value after creation, and Id is never overwritten from the request.
        /// </summary>
        public virtual void ResourceToExistingModel(object resource, object model, object context)
        {
            foreach (var mapping in mappings)
            {
                if (!mapping.IsId && mapping.CanWriteModel && mapping.IsWriteable)
                {
                    Assign(resource, model, mapping.Name, mapping.ResourceProperty, mapping.ModelProperty,
                        mapping.IsTrimmed, mapping.IsToUpper, mapping.IsNormalized, mapping.AllowReuseExisting);
                }
            }
        }

        /// <summary>
        /// Used on creation: both Writeable and WriteableOnCreate properties are copied, but Id
        /// never is.
        /// </summary>
        public virtual void ResourceToNewModel(object resource, object model, object context)
        {
            foreach (var mapping in mappings)
            {
                if (!mapping.IsId && mapping.CanWriteModel)
                {
                    if (mapping.IsWriteableOnCreate || mapping.IsWriteable)
                    {
                        Assign(resource, model, mapping.Name, mapping.ResourceProperty, mapping.ModelProperty,
                            mapping.IsTrimmed, mapping.IsToUpper, mapping.IsNormalized, mapping.AllowReuseExisting);
                    }
                }
            }
        }

        /// <summary>
        ///     Assigns a value from one object to another using registered property accessors.
        /// </summary>
        private static void Assign(object source, object target, string name, IPropertyAccessor reader,
                                                               IPropertyAccessor writer, bool trim, bool toUpper, bool isNormalized, bool allowReuseExisting)
        {
            // Preset so that the error message below has something to show when the read itself
            // throws.
            object value = "(unknown)";
            try
            {
                value = reader.Get(source);
                if (trim || toUpper || isNormalized)
                {
                    // Trimming, upper-casing and normalizing only touch properties whose reading
                    // side is typed string; values of other types pass through unchanged.
                    if (reader.PropertyType == typeof (string))
                    {
                        // A null string becomes empty so that it can be trimmed, and only
                        // normalizing turns it back into null. For example, with trim and
                        // normalize, "   " becomes "" and then null, while with trim alone a null
                        // input ends up as "".
                        var str = (value ?? string.Empty).ToString();
                        if (trim)
                        {
                            str = str.Trim();
                        }
                        if (toUpper)
                        {
                            str = str.ToUpperInvariant();
                        }
                        if (isNormalized && string.IsNullOrWhiteSpace(str))
                        {
                            str = null;
                        }
                        value = str;
                    }
                }

                // Values of matching types are passed as they are; otherwise
                // AmazingConverter.Convert first produces a value of the writer's type.
                if (writer.PropertyType == reader.PropertyType)
                {
                    writer.Set(target, value, allowReuseExisting);
                }
                else
                {
                    var converted = AmazingConverter.Convert(value, writer.PropertyType);
                    writer.Set(target, converted, allowReuseExisting);
                }
            }
            catch (Exception setError)
            {
                // The message reads target property = source property with the attempted value,
                // and the caught exception is kept as the inner exception.
                var targetProperty = target.GetType().Name + "." + name;
                var sourceProperty = source.GetType().Name + "." + name;
                throw new Exception(
                    string.Format("An error occurred on the mapping {0} = {1} [attempted value was {2}]: {3}", targetProperty, sourceProperty,
                        value, setError.Message),
                    setError);
            }
        }

        /// <summary>
        /// Passing true also finds attributes declared on a property that this one overrides.
        /// </summary>
        private static bool HasAttribute<TAttribute>(PropertyInfo property)
        {
            return property.GetCustomAttributes(typeof(TAttribute), true).Any();
        }

        /// <summary>
        /// Builds open delegates over the public get and set methods, so each read or write is a
        /// direct typed call taking the declaring object. A side without a public accessor gets a
        /// null delegate. The accessor is created through Activator because its type arguments are
        /// only known at run time.
        /// </summary>
        private static IPropertyAccessor CreateAccessor(PropertyInfo property)
        {
            var types = new[] { property.DeclaringType, property.PropertyType };
            var accessorType = typeof(PropertyAccessor<,>).MakeGenericType(types);
            var getType = typeof(Func<,>).MakeGenericType(types);
            var setType = typeof(Action<,>).MakeGenericType(types);

            var getter = property.GetGetMethod();
            var setter = property.GetSetMethod();
            var funcGetter = getter == null ? null : Delegate.CreateDelegate(getType, getter);
            var funcSetter = setter == null ? null : Delegate.CreateDelegate(setType, setter);
            var accessor = Activator.CreateInstance(accessorType, funcGetter, funcSetter);
            return (IPropertyAccessor)accessor;
        }

        /// <summary>
        /// Per-property settings, filled in by Create and changed later by AllowReuseExisting.
        /// </summary>
        protected class PropertyMapping
        {
            public IPropertyAccessor ModelProperty;
            public IPropertyAccessor ResourceProperty;
            public bool IsTrimmed { get; set; }
            public bool IsToUpper { get; set; }
            public bool IsNormalized { get; set; }
            public bool IsDetailed;
            public bool IsNotReadable;
            public bool IsWriteableOnCreate;
            public bool IsWriteable;
            public bool AllowReuseExisting { get; set; }
            public bool IsId;
            public bool CanWriteModel;
            public bool CanWriteResource;
            public string Name;
        }

        protected class PropertyAccessor<TSource, TProperty> : IPropertyAccessor
        {
            private readonly Func<TSource, TProperty> getter;
            private readonly Action<TSource, TProperty> setter;

            public PropertyAccessor(Func<TSource, TProperty> getter, Action<TSource, TProperty> setter)
            {
                this.getter = getter;
                this.setter = setter;
            }

            public Type PropertyType
            {
                get { return typeof (TProperty); }
            }

            public object Get(object source)
            {
                return getter((TSource)source);
            }

            /// <summary>
            /// Collection-typed properties are filled in place rather than replaced, so the target
            /// keeps its own collection instance. The checks run in order, so any IList type takes
            /// the first branch even if it also matches a later one.
            /// </summary>
            public void Set(object source, object value, bool allowReuseExisting = false)
            {
                if (typeof(IList).IsAssignableFrom(typeof(TProperty)))
                {
                    var existingList = (IList)getter((TSource)source);
                    // A missing list is created with the type's parameterless constructor and
                    // stored on the target before it is filled.
                    if (existingList == null)
                    {
                        existingList = (IList)Activator.CreateInstance(typeof(TProperty));
                        setter((TSource)source, (TProperty)existingList);
                    }

                    // The target list is always cleared, so a null source value leaves it empty.
                    var newList = (IEnumerable)value;
                    existingList.Clear();

                    if (newList != null)
                    {
                        foreach (var item in newList)
                        {
                            existingList.Add(item);
                        }
                    }
                }
                else if (typeof (ReferenceCollection).IsAssignableFrom(typeof (TProperty)))
                {
                    var existingList = (ReferenceCollection) (object) getter((TSource) source);
                    if (existingList == null)
                    {

                        existingList = new ReferenceCollection();
                        setter((TSource) source, (TProperty) (object) existingList);
                    }

                    var newList = (IEnumerable<string>) value;
                    existingList.ReplaceAll(newList);
                }
                else if (typeof(NamedReferenceItemCollection).IsAssignableFrom(typeof(TProperty)))
                {
                    var existingList = (NamedReferenceItemCollection)(object)getter((TSource)source);
                    if (existingList == null)
                    {
                        existingList = new NamedReferenceItemCollection();
                        setter((TSource)source, (TProperty)(object)existingList);
                    }

                    var newList = (IEnumerable<NamedReferenceItem>)value;
                    existingList.Clear();
                    existingList.AddRange(newList);

                }
                else if (allowReuseExisting && typeof(Dictionary<string, object>).IsAssignableFrom(typeof(TProperty)))
                {
                    // Reached only when AllowReuseExisting was set for this mapping. The incoming
                    // entries are added to the existing dictionary through AddRange instead of the
                    // dictionary being replaced.
                    var existingDictionary = (Dictionary<string, object>)(object)getter((TSource)source);
                    if (existingDictionary == null)
                    {
                        existingDictionary = new Dictionary<string, object>();
                        setter((TSource)source, (TProperty)(object)existingDictionary);
                    }

                    var newDictionary = (Dictionary<string, object>)value;
                    existingDictionary.AddRange(newDictionary);
                }
                else
                {
                    // Any other type is cast and set directly. A value of the wrong type throws
                    // InvalidCastException, which Assign wraps with the property name.
                    setter((TSource) source, (TProperty) value);
                }
            }
        }

        protected interface IPropertyAccessor
        {
            Type PropertyType { get; }
            object Get(object source);
            void Set(object source, object value, bool allowReuseExisting = false);
        }
    }

    /// <summary>
    /// Typed front end returned by Create. Its configuration methods return the same instance so
    /// that calls can be chained.
    /// </summary>
    public class ResourceMapping<TResource, TModel, TContext> : ResourceMapping
    {
        /// <summary>
        /// Holds only one callback, so a later EnrichResource call replaces an earlier one.
        /// </summary>
        private Action<TModel, TResource, TContext> afterMapToResource;

        public ResourceMapping() : base(typeof (TModel), typeof (TResource))
        {
        }

        public ResourceMapping<TResource, TModel, TContext> EnrichResource(
            Action<TModel, TResource, TContext> callback)
        {
            afterMapToResource = callback;
            return this;
        }

        public ResourceMapping<TResource, TModel, TContext> EnrichResource(Action<TModel, TResource> callback)
        {
            // The two-argument form ignores the context.
            afterMapToResource = (a, b, c) => callback(a, b);
            return this;
        }

        /// <summary>
        /// Removes by the model property's name, but mappings are named after the resource
        /// property, so the case must match. For example, a model property Name against a resource
        /// property NAME is not found, and RemoveMapping throws.
        /// </summary>
        public ResourceMapping<TResource, TModel, TContext> DoNotMap<TProperty>(
            Expression<Func<TModel, TProperty>> propertyAccessor)
        {
            var property = GetPropertyInfo(propertyAccessor);
            RemoveMapping(property.Name);
            return this;
        }

        /// <summary>
        /// Also forces CanWriteModel, so the model side is written even without a public setter and
        /// ValidateMappings stops reporting it.
        /// </summary>
        public ResourceMapping<TResource, TModel, TContext> AllowReuseExisting<TProperty>(Expression<Func<TModel, TProperty>> propertyAccessor)
        {
            var property = GetPropertyInfo(propertyAccessor);
            var mapping = GetMapping(property.Name);
            mapping.AllowReuseExisting = true;
            mapping.CanWriteModel = true;

            return this;
        }

        /// <summary>
        /// The callback runs after the property copy and the audit fields, so it can overwrite
        /// anything they set. The casts throw if the objects are not of the declared types.
        /// </summary>
        public override void ModelToResource(object model, object resource, object context, bool detailed)
        {
            base.ModelToResource(model, resource, context, detailed);

            if (afterMapToResource != null)
            {
                afterMapToResource((TModel) model, (TResource) resource, (TContext) context);
            }
        }

        /// <summary>
        /// Accepts only a direct property access such as m =&gt; m.Name. A field throws, and so
        /// does a property whose reflected type is neither TSource nor a base of it, as in m =&gt;
        /// m.Owner.Name when Owner's type is unrelated.
        /// </summary>
        private static PropertyInfo GetPropertyInfo<TSource, TProperty>(
            Expression<Func<TSource, TProperty>> propertyLambda)
        {
            var type = typeof (TSource);

            var member = propertyLambda.Body as MemberExpression;
            if (member == null)
                throw new ArgumentException(string.Format(
                    "Expression '{0}' does not refer to a property.", propertyLambda));

            var propInfo = member.Member as PropertyInfo;
            if (propInfo == null)
                throw new ArgumentException(string.Format(
                    "Expression '{0}' refers to a field, not a property.", propertyLambda));

            if (type != propInfo.ReflectedType &&
                !type.IsSubclassOf(propInfo.ReflectedType))
                throw new ArgumentException(string.Format(
                    "Expresion '{0}' refers to a property that is not from type {1}.", propertyLambda, type));

            return propInfo;
        }
    }
}
