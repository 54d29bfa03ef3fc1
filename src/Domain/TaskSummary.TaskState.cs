using System.Drawing;
using System.Runtime.CompilerServices;
using System.Text;
using Resources;

namespace Domain;

/// <summary>Le socle immuable de l'écran « Mes projets » : tout ce qui entoure une tâche — son état (en cours, qui attend, bloquée en clair, refusée), l'histoire de tous les passages d'un brief, les sujets des batches, ce que disent l'échanges et ce dont elle doit encore se souvenir. Pur calcul : aucune image.</summary>
internal static partial class TaskSummary
{
    /// <summary>L&apos;état d&apos;une tâche, ramené aux couleurs et aux mots de l&apos;affichage.</summary>
    public readonly struct TaskState : IEquatable<TaskState>
    {
        private readonly bool travaille;

        private readonly bool fini;

        private readonly bool echec;

        private readonly Color couleur;

        private readonly string texte;

        private readonly bool pause;

        /// <summary>Aucun état : aucun drapeau levé et pas de libellé, comme default(TaskState).</summary>
        public static readonly TaskState Aucun = default;

        /// <summary>
        /// Pause defaults to false, so existing three-flag callers build a non-paused state.
        /// default(TaskState) has every flag false and a null label.
        /// </summary>
        public TaskState(bool travaille, bool fini, bool echec, Color couleur, string texte, bool pause = false)
        {
            this.travaille = travaille;
            this.fini = fini;
            this.echec = echec;
            this.couleur = couleur;
            this.texte = texte;
            this.pause = pause;
        }

        /// <summary>La tâche est en cours, ou l'orchestrateur la tient pour active.</summary>
        public bool Travaille
        {
            readonly get
            {
                return this.travaille;
            }
            // Init setters let a with expression derive a copy while keeping the struct immutable
            // after construction.
            init
            {
                this.travaille = value;
            }
        }

        /// <summary>La tâche a un résultat ou est marquée finie.</summary>
        public bool Fini
        {
            readonly get
            {
                return this.fini;
            }
            init
            {
                this.fini = value;
            }
        }

        /// <summary>La tâche a échoué sans être marquée finie.</summary>
        public bool Echec
        {
            readonly get
            {
                return this.echec;
            }
            init
            {
                this.echec = value;
            }
        }

        /// <summary>La couleur du trait de la tâche dans la colonne du tableau.</summary>
        public Color Couleur
        {
            readonly get
            {
                return this.couleur;
            }
            init
            {
                this.couleur = value;
            }
        }

        /// <summary>Le libellé de l'état de la tâche.</summary>
        public string Texte
        {
            readonly get
            {
                return this.texte;
            }
            init
            {
                this.texte = value;
            }
        }

        /// <summary>L&apos;exécution de la tâche a été arrêtée.</summary>
        public bool Pause
        {
            readonly get
            {
                return this.pause;
            }
            init
            {
                this.pause = value;
            }
        }

        /// <summary>Retourne une représentation sous forme de chaîne de l&apos;instance actuelle.</summary>
        public override string ToString()
        {
            StringBuilder stringBuilder = new StringBuilder();
            stringBuilder.Append(StringResources.bqp());
            stringBuilder.Append(StringResources.Dx());
            // The space before the closing brace is added only when PrintMembers reports it wrote
            // something, which is always here.
            if (this.PrintMembers(stringBuilder))
            {
                stringBuilder.Append(' ');
            }

            stringBuilder.Append('}');
            return stringBuilder.ToString();
        }

        private bool PrintMembers(StringBuilder builder)
        {
            // Members are printed in declaration order, each preceded by its label resource.
            builder.Append(StringResources.CeA());
            builder.Append(this.Travaille);
            builder.Append(StringResources.bGl());
            builder.Append(this.Fini);
            builder.Append(StringResources.bGM());
            builder.Append(this.Echec);
            builder.Append(StringResources.Eh());
            builder.Append(this.Couleur);
            builder.Append(StringResources.Dy());
            builder.Append(this.Texte);
            builder.Append(StringResources.bGP());
            builder.Append(this.Pause);
            return true;
        }

        /// <summary>Retourne une valeur indiquant si les deux instances de System.ValueType ne sont pas égales.</summary>
        /// <param name="left">Première valeur à comparer.</param>
        /// <param name="right">Deuxième valeur à comparer.</param>
        /// <returns>
        /// <see langword="true" /> si <paramref name="left" /> et <paramref name="right" /> ne sont pas égaux, sinon <see langword="false" />.</returns>
        public static bool operator !=(TaskState left, TaskState right)
        {
            return !(left == right);
        }

        /// <summary>Retourne une valeur indiquant si les deux instances de System.ValueType sont égales.</summary>
        /// <param name="left">Première valeur à comparer.</param>
        /// <param name="right">Deuxième valeur à comparer.</param>
        /// <returns>
        /// <see langword="true" /> si <paramref name="left" /> et <paramref name="right" /> sont égaux, sinon <see langword="false" />.</returns>
        public static bool operator ==(TaskState left, TaskState right)
        {
            return left.Equals(right);
        }

        /// <summary>Retourne le code de hachage de cette instance.</summary>
        /// <returns>Un code de hachage signé de 32 bits qui reflète la valeur de cette instance.</returns>
        public override int GetHashCode()
        {
            // Every field, including colour and label, enters the hash, so equal states always
            // hash alike. The multiplication may overflow and wrap, which is intended in unchecked
            // context.
            return ((((EqualityComparer<bool>.Default.GetHashCode(this.travaille) * -1521134295 + EqualityComparer<bool>.Default.GetHashCode(this.fini)) * -1521134295 + EqualityComparer<bool>.Default.GetHashCode(this.echec)) * -1521134295 + EqualityComparer<Color>.Default.GetHashCode(this.couleur)) * -1521134295 + EqualityComparer<string>.Default.GetHashCode(this.texte)) * -1521134295 + EqualityComparer<bool>.Default.GetHashCode(this.pause);
        }

        /// <summary>Indique si l&apos;objet spécifié est égal à l&apos;instance actuelle.</summary>
        /// <param name="obj">L&apos;objet à comparer à l&apos;instance actuelle.</param>
        /// <returns>
        /// <see langword="true" /> si <paramref name="obj" /> et l&apos;instance actuelle sont du même type et sont égaux, sinon <see langword="false" />.</returns>
        public override bool Equals(object obj)
        {
            if (obj is TaskState)
            {
                return this.Equals((TaskState)obj);
            }

            return false;
        }

        /// <summary>Indique si l&apos;instance actuelle est égale à un autre objet du même type.</summary>
        /// <param name="other">Un objet à comparer à cet objet.</param>
        /// <returns>
        /// <see langword="true" /> si l&apos;instance actuelle est égale au paramètre <paramref name="other" />, sinon <see langword="false" />.</returns>
        public bool Equals(TaskState other)
        {
            // Equality compares all six fields. Two states differing only in label text are
            // different, so a changing progress label counts as a change.
            if (EqualityComparer<bool>.Default.Equals(this.travaille, other.travaille) && EqualityComparer<bool>.Default.Equals(this.fini, other.fini) && EqualityComparer<bool>.Default.Equals(this.echec, other.echec) && EqualityComparer<Color>.Default.Equals(this.couleur, other.couleur) && EqualityComparer<string>.Default.Equals(this.texte, other.texte))
            {
                return EqualityComparer<bool>.Default.Equals(this.pause, other.pause);
            }

            return false;
        }

        /// <summary>Recueillent les propriétés de cette instance dans des variables externes.</summary>
        /// <param name="travaille">La valeur de la propriété <see cref="Travaille" />.</param>
        /// <param name="fini">La valeur de la propriété <see cref="Fini" />.</param>
        /// <param name="echec">La valeur de la propriété <see cref="Echec" />.</param>
        /// <param name="couleur">La valeur de la propriété <see cref="Couleur" />.</param>
        /// <param name="texte">La valeur de la propriété <see cref="Texte" />.</param>
        /// <param name="pause">La valeur de la propriété <see cref="Pause" />.</param>
        public void Deconstruct5(out bool travaille, out bool fini, out bool echec, out Color couleur, out string texte, out bool pause)
        {
            // The values are read through the properties, in the same order as the constructor
            // parameters.
            travaille = this.Travaille;
            fini = this.Fini;
            echec = this.Echec;
            couleur = this.Couleur;
            texte = this.Texte;
            pause = this.Pause;
        }
    }
}
