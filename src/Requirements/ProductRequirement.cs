/*
 * Base type for installation prerequisites. Each subclass supplies a Name and computes its result
 * in Define by writing the protected fields and setters. Callers then read IsAvailable, IsWarning,
 * WarningText, ExternalLink, NeedReboot and BreakProccess. Two requirements count as equal when
 * they have the same Name.
 */
using System;

namespace InstInterface.Requirements
{
    public abstract class ProductRequirement : IEquatable<ProductRequirement>
    {
        public abstract string Name { get; }

        /// <summary>
        /// Nothing resets the results between calls. Each subclass decides which flags it sets on
        /// each path, and any flag it skips keeps its earlier value, which is false or null by
        /// default.
        /// </summary>
        public abstract void Define();

        protected ProductRequirement()
        {
        }

        #region .prop

        /// <summary>
        /// This and isWarning are protected fields rather than protected setters, so subclasses
        /// assign them directly.
        /// </summary>
        protected bool isAvailable;
        /// <summary>
        /// Удовлетворяет требованиям.
        /// </summary>
        public bool IsAvailable
        {
            get
            {
                return isAvailable;
            }
        }

        protected bool isWarning;
        /// <summary>
        /// Выводит предупреждение.
        /// </summary>
        public bool IsWarning
        {
            get
            {
                return isWarning;
            }
        }

        private string warningText;
        /// <summary>
        /// Текст сообщения.
        /// </summary>
        public string WarningText
        {
            get
            {
                return warningText;
            }
            protected set
            {
                warningText = value;
            }
        }

        private string externalLink;
        /// <summary>
        /// Внешняя ссылка.
        /// </summary>
        public string ExternalLink
        {
            get
            {
                return externalLink;
            }
            protected set
            {
                externalLink = value;
            }
        }

        private bool needReboot;
        /// <summary>
        /// Нужна ли перезагрузка для корректного определения требуемого ПО.
        /// </summary>
        public bool NeedReboot
        {
            get
            {
                return needReboot;
            }
            protected set { needReboot = value; }
        }

        private bool breakProccess;
        /// <summary>
        /// Прервать процесс или нет после Define();
        /// </summary>
        public bool BreakProccess
        {
            get
            {
                return breakProccess;
            }
            protected set
            {
                breakProccess = value;
            }
        }

        /// <summary>
        /// Не выводить сообщение о реализации требований.
        /// </summary>
        private bool noAddSoftware;
        /// <summary>
        /// Set by the caller before Define. The .NET and redistributable checks pass at once when
        /// it is true.
        /// </summary>
        public bool NoAddSoftware
        {
            get { return noAddSoftware; }
            set { noAddSoftware = value; }
        }

        #endregion

        /// <summary>
        /// Requirements with the same Name are equal whatever their type or settings, and a null
        /// argument throws. Equals(object) and GetHashCode are not overridden, so object.Equals and
        /// hashed collections still compare by reference.
        /// </summary>
        public bool Equals(ProductRequirement other)
        {
            return Name == other.Name;
        }
    }
}
