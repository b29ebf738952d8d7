/*
 * Keeps an ordered list of form inputs, each holding a name, type and value, and answers lookups
 * by name, by name and type, or by position among inputs of one type. Duplicate names are allowed:
 * ChangeValue updates every match, GetElementValue returns the first, and HasValueChange reports
 * true if any match differs. Type-only lookups lowercase the stored type but not the argument, so
 * they need a lowercase type; name-and-type lookups compare exactly.
 */
using System;
using System.Collections.Generic;

namespace netidtoolbandie {
    public class FormInputElement {
        public string name;
        public string type;
        public string value;

        public FormInputElement() {
        }
    }


    public class FormInputElements {

        public List<FormInputElement> elements;

        public FormInputElements() {
            elements = new List<FormInputElement>();
        }

        public void ClearElements() {
            elements.Clear();
        }

        public void AddElement(string name, string type, string value) {
            FormInputElement el = new FormInputElement();
            el.name = name;
            el.type = type;
            el.value = value;
            elements.Add(el);
        }

        public void ChangeValue(string name, string newvalue) {
            if (elements.Count > 0) {
                for (int i = 0; i < elements.Count; i++) {
                    if (elements[i].name == name)
                        elements[i].value = newvalue;
                }
            }
        }

        public void ChangeValue(string name, string type, string newvalue) {
            if (elements.Count > 0) {
                for (int i = 0; i < elements.Count; i++) {
                    if (elements[i].name == name && elements[i].type == type)
                        elements[i].value = newvalue;
                }
            }
        }

        /// <summary>
        /// pos counts only inputs of the given type, from zero: with text inputs login and email
        /// and a password input between them, pos 1 with type "text" gives email. An out-of-range
        /// pos yields an empty string.
        /// </summary>
        public string GetElementName(int pos, string type) {
            int num = 0;
            foreach (FormInputElement el in elements) {
                if (el.type.ToLower() == type) {
                    if (pos == num) {
                        return el.name;
                    }
                    num++;
                }
            }
            return "";
        }

        public int GetNumOfElements(string type) {
            int num = 0;
            foreach (FormInputElement el in elements) {
                if (el.type.ToLower() == type) {
                    num++;
                }
            }
            return num;
        }

        /// <summary>
        /// Joins the names of matching inputs with an apostrophe and drops the trailing one, so
        /// login and email give "login'email"; no match gives an empty string.
        /// </summary>
        public string GetElementsByType(string type) {
            string rez = "";
            foreach (FormInputElement el in elements) {
                if (el.type.ToLower() == type) {
                    rez += el.name + "'";
                }
            }
            if (rez.Length > 0)
                rez = rez.Substring(0, rez.Length - 1);
            return rez;
        }

        /// <summary>
        /// Returns the value of the first input with this name, or null when there is none.
        /// </summary>
        public string GetElementValue(string name) {
            foreach (FormInputElement el in elements) {
                if (el.name == name) {
                    return el.value;
                }
            }
            return null;
        }

        public string GetElementValue(string name, string type) {
            foreach (FormInputElement el in elements) {
                if (el.name == name && el.type == type) {
                    return el.value;
                }
            }
            return null;
        }

        /// <summary>
        /// pos indexes the whole list regardless of type; a value outside it throws
        /// ArgumentOutOfRangeException from the list.
        /// </summary>
        public string GetElementValue(int pos) {
            return elements[pos].value;
        }

        public bool HasValueChange(int pos, string newvalue) {
            if (elements[pos].value != newvalue) {
                return true;
            }
            return false;
        }

        /// <summary>
        /// True if any input with this name holds a different value; an unknown name counts as
        /// unchanged.
        /// </summary>
        public bool HasValueChange(string name, string newvalue) {
            foreach (FormInputElement el in elements) {
                if (el.name == name) {
                    if (el.value != newvalue) {
                        return true;
                    }
                }
            }
            return false;
        }

        public bool HasValueChange(string name, string type, string newvalue) {
            foreach (FormInputElement el in elements) {
                if (el.name == name && el.type == type) {
                    if (el.value != newvalue) {
                        return true;
                    }
                }
            }
            return false;
        }
    }
}
