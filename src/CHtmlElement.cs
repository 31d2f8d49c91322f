/*
 * Turns HTML text into trees of generic nodes and reads tags, attributes, text and encodings from
 * them. Parse(parent, text) works with GetNextElement, which recurses into each start tag until a
 * closing tag yields null. Parse(text, idx) reads labels one at a time with GetNextLabel into a
 * flat list; at each closing tag, TransAsChild moves the elements after the matching open start
 * tag into that tag's Children. Both take attributes from the tag head through GetAttsFromStr,
 * which keeps the first value of each lowercased name. HtmlElement fixes the node type, and its
 * TryParse strips line breaks and tabs, checks for the html, body and head words and then uses the
 * flat parser.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace DownLoader
{
    /// <summary>
    /// 表示html文档结构的一个元素节点
    /// </summary>
    public class CHtmlElement<Element> : IElement<Element> where Element : CHtmlElement<Element>, new()
    {
        /// <summary>
        /// 是否已经闭合
        /// </summary>
        public bool IsClosed { get; private set; }


        /// <summary>
        /// 父元素
        /// </summary>
        public Element Parent { get; set; }

        /// <summary>
        /// 标签名字
        /// </summary>
        public string TagName { get; private set; }

        /// <summary>
        /// 元素内文本
        /// </summary>
        public string InnerText { get; set; }

        /// <summary>
        /// 子元素
        /// </summary>
        public List<Element> Children { get; private set; }

        /// <summary>
        /// 元素包含的属性及值
        /// </summary>
        public Dictionary<string, string> Attributes { get; private set; }

        /// <summary>
        /// New nodes start open (IsClosed false) and without a parent, with an empty name and text
        /// and their own empty child list and attribute map. CreateNew builds on this through the
        /// new() constraint and then overwrites every field.
        /// </summary>
        public CHtmlElement()
        {
            this.Parent = null;
            this.TagName = "";
            this.InnerText = "";
            this.Children = new List<Element>();
            this.Attributes = new Dictionary<string, string>();
        }


        /// <summary>
        /// 获取指定节点的所有指定类型的子节点
        /// </summary>
        /// <param name="tag">节点类型名字。为null则返回所有子节点</param>
        /// <returns></returns>
        public Element[] this[string tag] => Children.Where(x => tag == null || x.TagName == tag).ToArray();

        /// <summary>
        /// 获取一个节点集合的所有子节点集合
        /// </summary>
        /// <param name="src">节点集合</param>
        /// <param name="tag">需要获取的子节点类型名称，为null时获取所有</param>
        /// <returns></returns>
        public static IEnumerable<Element> GetAllElements(IEnumerable<Element> src, string tag)
        {
            // Returns the descendants of every element in src whose TagName equals tag, or all
            // descendants when tag is null, but not the src elements themselves. Each element's
            // direct matches come before the matches found deeper below it. For src [a], where a
            // holds b(p) and c(div) and b holds d(p), tag "p" gives [b, d].
            List<Element> eles = new List<Element>();
            foreach (var f in src)
            {
                eles.AddRange(f[tag]);
                eles.AddRange(GetAllElements(f.Children.ToArray(), tag));
            }
            return eles;
        }



        /// <summary>
        /// 新建一个节点
        /// </summary>
        /// <param name="par">父节点</param>
        /// <param name="name">标签名称</param>
        /// <param name="txt">正文</param>
        /// <param name="atts">标签属性</param>
        /// <param name="elements">子节点</param>
        /// <param name="isc">是否是闭合式</param>
        /// <returns></returns>
        public static Element CreateNew(Element par, string name, string txt, Dictionary<string, string> atts, Element[] elements, bool isc)
        {
            // Null atts or elements become empty collections, and elements is copied into a new
            // list. Children get no Parent here: GetNextElement sets it after this call, and the
            // flat parser sets it in TransAsChild.
            var ele = new Element();
            ele.Parent = par;
            ele.TagName = name;
            ele.InnerText = txt;
            ele.Children = elements?.ToList() ?? new List<Element>();
            ele.Attributes = atts ?? new Dictionary<string, string>();
            ele.IsClosed = isc;
            return ele;
        }


        /// <summary>
        /// 返回所有元素里的meta标签里的charset的指明的编码方式
        /// </summary>
        /// <param name="element"></param>
        /// <returns></returns>
        public static Encoding GetEncoding(IEnumerable<Element> element)
        {
            // Only the given elements are checked, not their children, so a tree has to be
            // flattened first, e.g. with GetAllElements or HtmlElement.GetAllElement, for nested
            // meta tags to be found. Attribute names from the parsers are lowercase, so these
            // lowercase keys match. When one element has both keys, "encoding" wins. No match
            // gives null, and a name Encoding.GetEncoding does not know throws, which the catch
            // also turns into null.
            try
            {
                var l = element.FirstOrDefault(x => x.Attributes.ContainsKey("charset") || x.Attributes.ContainsKey("encoding"));

                return l == null ? null : Encoding.GetEncoding(l.Attributes.ContainsKey("encoding") ? l.Attributes["encoding"] : l.Attributes["charset"]);
            }
            catch (Exception)
            {
                return null;
            }

        }

        #region 解析方式1




        #region 构造

        /// <summary>
        /// 解析一个文本，并且构造CHtmlElement
        /// </summary>
        /// <param name="htmlstr"></param>
        public static IEnumerable<Element> Parse(Element parent, string htmlstr)
        {
            // Only carriage returns and line feeds are removed here; tabs stay.
            List<Element> subeles = new List<Element>();
            htmlstr = htmlstr.Replace("\r", string.Empty).Replace("\n", string.Empty);


            Element ele;
            int idx = 0;
            // Top-level elements are collected until GetNextElement gives null. It also does that
            // for a closing tag or a blank head, so parsing stops there even when text remains.
            while ((ele = GetNextElement(parent, htmlstr, ref idx, out _)) != null)
            {
                subeles.Add(ele);
            }
            return subeles;
        }

        /// <summary>
        /// 使用递归方式获取下一个html标签对象
        /// </summary>
        /// <param name="htmlstr">html片段</param>
        /// <param name="idx"></param>
        /// <param name="innertext">可能存在的文本</param>
        /// <returns></returns>
        public static Element GetNextElement(Element parent, string htmlstr, ref int idx, out string innertext)
        {

            // An index outside the text means nothing is left: no element and no text.
            if (idx < 0 || idx >= htmlstr.Length)
            {
                innertext = string.Empty;
                return null;
            }

            // st is the next '<' and ed is the first '>' after it; the head is the text between
            // them.
            int st = htmlstr.IndexOf('<', idx);
            int ed = htmlstr.IndexOf('>', st + 1);

            string headstr;

            // The text is taken only when the head is missing or blank: it runs from idx up to the
            // next '<', or to the end when there is none. The index is then moved to st + 1, so
            // the next call resumes after the '<'.
            if (ed < 0 || st < 0 || string.IsNullOrWhiteSpace(headstr = htmlstr.Substring(st + 1, ed - st - 1)))
            {
                innertext = htmlstr.Substring(idx, (st < 0 ? htmlstr.Length : st) - idx);
                idx = st + 1;
                return null;
            }

            // The trimmed head decides the kind of label by its first characters, checked in this
            // order: comment, closing tag, processing instruction, then ordinary tag.
            headstr = headstr.Trim();

            // A comment is read up to "-->" rather than to the first '>', so a '>' inside it does
            // not end it. Its InnerText is everything from just after '<' up to "-->", still
            // starting with "!--", and its tag name is "!".
            if (headstr.StartsWith("!--"))
            {
                var eds = "-->";
                ed = htmlstr.IndexOf(eds, st);
                innertext = htmlstr.Substring(idx, st - idx);
                idx = ed + eds.Length;
                headstr = htmlstr.Substring(st + 1, ed - st - 1);
                return CreateNew(parent, "!", headstr, null, null, true);
            }

            // A closing tag returns null, which ends the child loop of the element being read; its
            // name is not compared with that element's name. The text before it is handed out and
            // idx moves past its '>'.
            if (headstr.StartsWith("/"))
            {
                innertext = htmlstr.Substring(idx, st - idx);
                idx = ed + 1;
                return null;
            }

            // The tag name is the head up to the first space, lowercased, and the rest, without a
            // trailing '/', is parsed as attributes. Without a space the whole head is the name,
            // not lowercased, so "<br/>" gets the name "br/" and no attributes.
            int spaceidx = headstr.IndexOf(' ');
            string tagname = headstr;
            Dictionary<string, string> atts = null;
            if (spaceidx > 0)
            {
                tagname = headstr.Substring(0, spaceidx).ToLower();
                atts = GetAttsFromStr(headstr.Substring(spaceidx + 1, headstr.Length - spaceidx - 1).TrimEnd('/'));
            }

            // Processing instructions such as "<?xml ...?>" become closed leaves without text.
            if (headstr.StartsWith("?"))
            {
                innertext = htmlstr.Substring(idx, st - idx);
                idx = ed + 1;
                return CreateNew(parent, tagname, string.Empty, atts, null, true);
            }

            // A head ending in '/', or a tag whose exact "</name>" never appears later, becomes a
            // leaf with no text. For example, "<img src=a>" with no "</img>" is closed at once,
            // and the text after it is left to the caller.
            if (headstr.EndsWith("/") || htmlstr.IndexOf($"</{tagname}>", ed + 1) < 0)
            {
                innertext = htmlstr.Substring(idx, st - idx);
                idx = ed + 1;
                return CreateNew(parent, tagname, string.Empty, atts, null, true);
            }
            else if (tagname == "script")
            {
                //当一个非闭合结构为script时，进行特殊处理
                var eds = $"</{tagname}>";
                // The search for "</script>" starts at st + 8, the length of "<script>". The raw
                // text between the head's '>' and that closing tag becomes InnerText, so a '<'
                // inside a script never starts an element.
                var edidx = htmlstr.IndexOf(eds, st + 8);
                innertext = htmlstr.Substring(idx, st - idx);
                idx = edidx + eds.Length;
                var innerstrh = htmlstr.Substring(ed + 1, edidx - ed - 1);
                return CreateNew(parent, tagname, innerstrh, atts, null, true);
            }

            // i0 keeps where this call started, because the recursive calls below move idx and the
            // text before this tag is still needed at the end.
            int i0 = idx;

            idx = ed + 1;

            List<Element> subeles = new List<Element>();

            StringBuilder sb = new StringBuilder();
            Element subele;
            do
            {
                // Children are read with a null parent until a call returns null, normally at this
                // element's closing tag, which also moves idx past it. Each text piece is trimmed
                // and joined without separators. In "<p>a <b>x</b> c</p>" the calls hand out "a "
                // and " c", so p's InnerText is "ac" and b is its only child.
                subele = GetNextElement(null, htmlstr, ref idx, out var txt);
                if (subele != null)
                {
                    subeles.Add(subele);
                }
                sb.Append(txt.Trim());
            } while (subele != null);


            Element thisele = CreateNew(parent, tagname, sb.ToString(), atts, subeles.ToArray(), true);

            // Parents are set only now, since the children were created before this element
            // existed.
            for (int i = 0; i < thisele.Children.Count; i++)
            {
                thisele.Children[i].Parent = thisele;
            }

            // The text handed out is the part before this tag, taken from i0, not the text inside
            // it.
            innertext = htmlstr.Substring(i0, st - i0);

            return thisele;

        }



        #endregion

        #endregion

        #region 解析方式2


        /// <summary>
        /// 获取下一个标签信息
        /// </summary>
        /// <param name="src">上下文</param>
        /// <param name="idx">起始索引</param>
        /// <param name="ptxt">被裁剪的字段</param>
        /// <param name="tag">标签名字</param>
        /// <param name="atts">属性文本</param>
        /// <param name="isclose">是否是闭合形式的</param>
        public static bool GetNextLabel(string src, ref int idx, out string ptxt, out string tag, out string atts, out bool isclose)
        {

            string head = GetHeadFromSrc(src, ref idx, out ptxt, out int st); //获取裁剪掉的字符串，标签头内容（<和>之间）





            //read the null
            if (head == null)
            {
                tag = string.Empty;
                atts = string.Empty;
                isclose = true;
                return false;
            }

            // The tag name is worked out before the special heads are checked; for those heads it
            // is overwritten below.
            tag = GetTagNameFromHead(head, out atts);

            if (head.StartsWith("?"))
            {
                // st + 2 skips "<?". The instruction body up to "?>" replaces ptxt, so the text
                // before "<?" is not returned, while atts keeps the head's attribute text.
                idx = st + 2;
                ptxt = GetInnerText(src, ref idx, "?>");
                tag = "?";
                isclose = true;
                return true;
            }

            //read tag : !--
            if (head.StartsWith("!--"))
            {
                // st + 4 skips "<!--", so the comment body is read up to "-->" rather than to the
                // first '>'. The text before the comment is kept ahead of the body.
                idx = st + 4;
                ptxt += GetInnerText(src, ref idx, "-->");
                tag = "!--";
                atts = string.Empty;
                isclose = true;
                return true;
            }

            //read text
            if (head.StartsWith("![CDATA["))
            {
                // st + 9 skips "<![CDATA[". The text before it and the CDATA text are prepended
                // to the text of the following label, so CDATA never forms its own element.
                idx = st + 9;
                ptxt += GetInnerText(src, ref idx, "]]>");
                var flag = GetNextLabel(src, ref idx, out var txt, out tag, out atts, out isclose);
                ptxt += txt;
                return flag;
            }


            //not a xml label
            if (string.IsNullOrWhiteSpace(tag) || !IsAXmlWord(tag))
            {
                // idx = st + 1 restarts the scan just after this '<', so the head joins the text
                // without its '<'. For "1 <2> 3<b>" the label returned is b, with ptxt "1 2> 3".
                idx = st + 1;
                var flag = GetNextLabel(src, ref idx, out var txt, out tag, out atts, out isclose);
                ptxt += txt;
                return flag;
            }

            //label <> is a non-closed label as false <script> or <style>
            if (tag == "script" || tag == "style")
            {
                // i0 starts at this head's '>' (idx - 1). It then follows the '<' of each later
                // head until one starts with "/" plus the tag name, in any case. Heads in between,
                // such as "<y>" inside a script, are skipped.
                var i0 = idx - 1;
                var flen = head.Length;
                while (head != null && !head.ToLower().StartsWith("/" + tag))
                {
                    idx = i0 + 1;
                    head = GetHeadFromSrc(src, ref idx, out _, out i0);
                }
                // With no closing tag the text ends here, and so does the scan.
                if (head == null) { isclose = true; return false; }
                // st + flen + 2 is just past "<" + head + ">", and the text runs to the '<' of the
                // closing tag. For "<script>x<y>z</script>" it is "x<y>z", added after any text
                // before the script, and idx lands after "</script>".
                ptxt += src.Substring(st + flen + 2, (i0 - st - flen - 2)); //提取
                idx = i0 + head.Length + 2;
                isclose = true;
                return true;
            }

            // Any other label is open unless its head ends in '/', as in "<br/>". A bare "<br>"
            // stays open, so Parse gives it the text that follows until an enclosing closing tag
            // moves it into Children.
            isclose = head.EndsWith("/") /*is a end of a closed label like xxx/ */;
            return true;
        }


        /// <summary>
        /// 判断一个字符串是不是有效的XML词汇
        /// </summary>
        /// <param name="word"></param>
        /// <returns></returns>
        public static bool IsAXmlWord(string word)
        {
            // An empty word gives '\0' and fails. The word must start with '?', '!', '/' or an
            // ASCII letter and contain no space or '>', so a head like "2" or "=" fails and is
            // read as text.
            var ch = word.FirstOrDefault();
            return (ch == '?' || ch == '!' || ch == '/' || (ch <= 'Z' && ch >= 'A') || (ch <= 'z' && ch >= 'a'))
                && !word.Contains(' ') && !word.Contains('>');
        }

        /// <summary>
        /// 根据一段文本解析成一组元素
        /// </summary>
        /// <param name="src"></param>
        /// <returns></returns>
        public static IEnumerable<Element> Parse(string src, int idx = 0)
        {
            // eles works as a list of pending siblings. Start labels are appended, and a closing
            // tag turns everything after its open start element into that element's children. For
            // "<div>a<p>b</p>c</div>", p gets the text "b", div gets "ac", and the result is [div]
            // with p as its only child.
            List<Element> eles = new List<Element>();
            while (true)
            {
                // When no label is left, GetNextLabel returns false and the text after the last
                // label is not stored.
                if (!GetNextLabel(src, ref idx, out var ptxt, out var tag, out var att, out var isclose))
                {
                    break;
                }

                if (tag.StartsWith("/"))//是一个结束标签
                {
                    if (!TransAsChild(eles, tag.TrimStart('/').Trim(), ptxt) && eles.Count > 0)
                    {
                        // With no open start tag to match, the text before the stray closing tag
                        // is added to the last element, if there is one.
                        eles.Last().InnerText += ptxt;
                    }
                }
                else
                {
                    // Before an ordinary start tag the text belongs to the innermost open element;
                    // comment, "?", script and style labels keep it with their own text.
                    var par = (tag == "!--" || tag == "?" || tag == "script" || tag == "style") ? null : eles.LastOrDefault(x => !x.IsClosed);
                    if (par != null) { par.InnerText += ptxt.Trim(); }
                    // Labels with no open parent, and comment, "?", script and style labels, keep
                    // the trimmed preceding text themselves. Elements are created without a
                    // parent; TransAsChild sets Parent when it adopts them, and top-level elements
                    // keep null.
                    eles.Add(CreateNew(default, tag, par == null ? ptxt.Trim() : string.Empty, GetAttsFromStr(att), null, isclose));
                }
            }
            return eles;
        }

        /// <summary>
        /// 将src里隶属于tag的最后一个child转移为tag的child
        /// </summary>
        /// <returns></returns>
        public static bool TransAsChild(List<Element> src, string tag, string ptxt)
        {
            // The innermost open element with that name is the last one in the list, so nested
            // tags with the same name are matched from the inside out.
            int tagidx = src.FindLastIndex(x => x.TagName == tag && !x.IsClosed);
            if (tagidx < 0)
            {
                return false;
            }//匹配不到开始标签则認為是<tag/>型

            // tagidx++ moves past the start element, so only the elements after it become its
            // children, in list order. They replace any children it already had.
            var ele = src.ElementAt(tagidx++);
            ele.InnerText += ptxt.Trim();
            ele.Children = src.Skip(tagidx).ToList();
            ele.IsClosed = true;
            foreach (var k in ele.Children)
            {
                k.Parent = ele;
                // Adopted elements leave the flat list, so they can no longer be matched or
                // receive text. Any of them that are still open keep IsClosed false.
                src.Remove(k);
            }

            return true;
        }

        /// <summary>
        /// 获取标签头，并且获取头之前不匹配字符并将src截取
        /// </summary>
        /// <param name="src">文本</param>
        /// <param name="idx">搜索起始索引</param>
        /// <param name="txt">清除掉的不是标签头的字符串</param>
        /// <param name="st">头开始的位置</param>
        /// <returns>如果返回值为null，则表明整个文本找不到下一个标签头了</returns>
        public static string GetHeadFromSrc(string src, ref int idx, out string txt, out int st)
        {
            // An index outside the text returns null with no text, and st equal to idx.
            if (idx < 0 || idx >= src.Length)
            {
                txt = string.Empty;
                st = idx;
                return null;
            }
            st = src.IndexOf('<', idx);
            int ed = src.IndexOf('>', st + 1);
            // st < 0 is checked on its own because with no '<' the '>' search starts at index 0
            // and may still succeed. In either case the rest of the text is returned and idx moves
            // to the end.
            if (ed < 0 || st < 0 || st > ed)
            {
                txt = src.Substring(idx);//返回最后的文本
                idx = src.Length;
                return null;
            }

            // The head can contain a '<' when two come before one '>': in "a<b<c>" it is "b<c".
            string head = src.Substring(st + 1, ed - st - 1);

            txt = src.Substring(idx, st - idx);

            idx = ed + 1;

            return head;
        }

        /// <summary>
        /// 获取下一个结束标签前的所有文本
        /// </summary>
        public static string GetInnerText(string src, ref int idx, string endtag)
        {
            //不合法的参数
            if (idx < 0 || idx >= src.Length)
            {
                return string.Empty;
            }
            // If endtag is missing, the result is empty and idx does not move, so the caller's
            // next scan starts inside the unterminated section.
            var ed = src.IndexOf(endtag, idx); //内部文本的结束

            var res = ed < 0 ? string.Empty : src.Substring(idx, ed - idx); //如果没有搜索到结束标签就返回空文本
            //修改索引

            idx = ed < 0 ? idx : ed + endtag.Length; //如果没有搜索到结束标签则索引不变

            return res;
        }


        /// <summary>
        /// 解析html头获取tagname和attributes返回的头没有被解码
        /// </summary>
        /// <param name="atts"></param>
        public static string GetTagNameFromHead(string head, out string atts)
        {

            // The trailing '/' is removed, so "br/" and "img src=a /" give "br" and "img". The
            // attribute text also drops a trailing '?', for "<?xml ...?>" heads. Only the name is
            // lowercased; the attribute text keeps its case.
            head = head.Trim().TrimEnd('/').Trim();

            var idx1 = head.IndexOf(' ');
            string tagname = idx1 > 0 ? head.Substring(0, idx1) : head;
            atts = idx1 > 0 ? head.Substring(idx1 + 1).TrimEnd('?').Trim() : string.Empty;

            return tagname.Trim().ToLower();
        }

        /// <summary>
        /// 提供tag的头字符串，返回tag的元素字典
        /// str的值没有被解码
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        public static Dictionary<string, string> GetAttsFromStr(string str)
        {
            // Names are lowercased and only the first of duplicates is kept. Blank names, such as
            // the one GetNextAtt returns for a bare quoted string, are dropped. Every GetNextAtt
            // call moves idx forward, so the loop ends. For example, `href="x.html" Async id=a1`
            // gives href "x.html", async "" and id "a1".
            Dictionary<string, string> pairs = new Dictionary<string, string>();

            int idx = 0;
            while (idx < str.Length)
            {
                var att = GetNextAtt(str, ref idx, out var value)?.ToLower();
                if (!string.IsNullOrWhiteSpace(att) && !pairs.ContainsKey(att))
                {
                    pairs.Add(att, value);
                }
            }

            return pairs;
        }

        /// <summary>
        /// 提取下一个属性
        /// </summary>
        public static string GetNextAtt(string str, ref int idx, out string val)
        {
            //str本身不合法
            if (idx < 0 || idx >= str.Length - 1)
            {
                // Nothing is read when fewer than two characters remain; idx jumps to the end.
                idx = str.Length;
                val = string.Empty;
                return string.Empty;
            }
            // sp1 is the first '=', space or quote at or after idx; what comes before it is the
            // attribute name.
            var sp1 = str.IndexOfAny("= '\"".ToArray(), idx);//等号|空格|引号

            if (sp1 < 0)  //不是属性
            {
                // If there is none of them, the rest of the text is one name with an empty value.
                var re = str.Substring(idx);
                idx = str.Length;
                val = string.Empty;
                return re;
            }
            //以引号起始的属性值
            else if (str[sp1] == '\'' || str[sp1] == '"')
            {
                // A quote before any name is skipped up to its closing quote, and an empty name is
                // returned, which GetAttsFromStr ignores. An unclosed quote ends the scan.
                var def = str.IndexOf(str[sp1], sp1 + 1);
                if (def < 0)
                {
                    idx = str.Length;
                    val = string.Empty;
                    return string.Empty;
                }
                else
                {
                    idx = def + 1;
                    val = str.Substring(sp1 + 1, def - sp1 - 1);
                    return string.Empty;
                }
            }
            //不是属性值,但是有符号
            else
            {
                var att = str.Substring(idx, sp1 - idx).ToLower().Trim();
                if (string.IsNullOrWhiteSpace(att))   //如果在属性名之前有空格
                {
                    // Leading spaces are passed one character at a time by calling again from the
                    // next position.
                    idx = idx + 1;
                    return GetNextAtt(str, ref idx, out val);
                }
                // eq is the first non-space after the name. For "async id=a1" it is the 'i', not
                // '=', so async is returned as a name without a value and the scan resumes after
                // the space.
                var eq = IndexOfChar(str, c => c != ' ', sp1);  //寻找等号，如果名字后不是等号则表示这个是一个只有属性名的属性
                if (eq < 0 || str[eq] != '=')
                {
                    idx = sp1 + 1;
                    val = string.Empty;
                    return att;
                }
                // Spaces after '=' are skipped. If nothing follows the '=', the value is empty.
                sp1 = IndexOfChar(str, c => c != ' ', eq + 1);
                if (sp1 < 0) { idx = str.Length; val = string.Empty; return att; }
                //被单引号或者双引号包含的属性值
                if (str[sp1] == '\'' || str[sp1] == '"')
                {
                    var sed = str.IndexOf(str[sp1], sp1 + 1);   //去掉引号，提取引号之间的属性值
                    if (sed < 0)
                    {
                        // An unclosed quote gives an empty value, and the scan resumes just after
                        // that quote, so the rest is read as further attributes.
                        idx = sp1 + 1;
                        val = string.Empty;
                        return att;
                    }
                    else
                    {
                        idx = sed + 1;
                        val = str.Substring(sp1 + 1, sed - sp1 - 1);
                        return att;
                    }
                }
                //直接以等号起始的属性值
                else
                {
                    // An unquoted value runs to the next space: "id=a1 x" gives "a1".
                    int l = str.IndexOf(' ', sp1);
                    // An unquoted value at the very end runs to the end of the text.
                    if (l < 0) { l = str.Length; }
                    idx = l + 1;
                    val = str.Substring(sp1, l - sp1);
                    return att;
                }


            }

        }

        /// <summary>
        /// 获取属性值
        /// </summary>
        public static string GetAttValue(string str, ref int idx)
        {
            // The '=' search only checks that one exists from idx - 1 on; the value itself starts
            // at the first non-space at or after idx. A quoted value is returned without its
            // quotes and idx moves past the closing quote. An unquoted value runs to the next
            // space.
            if (idx < 0 || idx >= str.Length)
            {
                return string.Empty;
            }

            var eqidx = str.IndexOf('=', idx - 1);
            if (eqidx < 0)
            {
                return string.Empty;
            }

            eqidx = IndexOfChar(str, c => c != ' ', idx);
            if (str[eqidx] == '\'' || str[eqidx] == '"')
            {
                int ed = str.IndexOf(str[eqidx], eqidx + 1);
                if (ed < 0)
                {
                    return string.Empty;
                }
                idx = ed + 1;
                return str.Substring(eqidx + 1, ed - eqidx - 1);
            }
            else
            {
                var spce = str.IndexOf(' ', eqidx);
                idx = spce + 1;
                return str.Substring(eqidx, spce - eqidx);
            }
        }
        /// <summary>
        /// 获取一个字符串里第一个符合条件的字符
        /// </summary>
        /// <param name="str">字符串</param>
        /// <param name="func">用于匹配字符的表达式</param>
        /// <param name="st">开始搜索的起始索引</param>
        /// <returns></returns>
        public static int IndexOfChar(string str, Func<char, bool> func, int st = 0)
        {
            // Linear scan from st; the result is -1 when no character from st on matches,
            // including when st is at or past the end.
            for (int i = st; i < str.Length; i++)
            {
                if (func.Invoke(str[i]))
                {
                    return i;
                }
            }
            return -1;
        }


        /// <summary>
        /// 获取一个标签的属性名
        /// </summary>
        /// <param name="str">标签的属性集合字符串</param>
        /// <param name="other">清除掉属性名后的剩余字符串</param>
        /// <returns>属性名</returns>
        public static string GetAttName(string str, out string other)
        {
            // The name ends at the first '=' or space, and other keeps that separator: "id = 'a'"
            // gives "id" and " = 'a'".
            str = str.Trim();
            var spc = str.IndexOfAny("= ".ToArray());
            if (spc < 0)
            {
                other = string.Empty;
                return str;
            }
            else
            {
                other = str.Substring(spc);
                return str.Substring(0, spc);
            }
        }

        /// <summary>
        /// 获取标签属性值
        /// </summary>
        /// <param name="str">字符串</param>
        /// <param name="value">属性值</param>
        /// <param name="other">剩余字符串，注意当是“attribute/”结束是属性值等也可能为“/”</param>
        /// <returns>false表示出错</returns>
        public static bool GetAttValue(string str, out string value, out string other)
        {

            // After trimming, the text must start with '='; all leading '=' are then removed. A
            // value that starts with a quote and has a closing quote is returned without the
            // quotes, and other is what follows, so "='a' b" gives "a" and " b". Otherwise the
            // whole rest is the value and other is empty, so "=a b" gives "a b".
            str = str.Trim();
            if (string.IsNullOrWhiteSpace(str) || str[0] != '=')
            {
                value = string.Empty;
                other = str;
                return false;
            }
            str = str.TrimStart('=');
            var safe = str.IndexOf(str[0], 1);


            if ((str[0] != '\'' && str[0] != '"') || safe < 1)
            {
                value = str;
                other = string.Empty;
                return true;
            }

            value = str.Substring(1, safe - 1);
            other = str.Substring(safe + 1);
            return true;
        }
        #endregion
    }



    /// <summary>
    /// 表示html文档结构通用型的一个节点元素
    /// </summary>
    public class HtmlElement : CHtmlElement<HtmlElement>
    {

        /// <summary>
        /// 搜索这个元素集合的所有子元素集合
        /// </summary>
        /// <param name="eles"></param>
        /// <returns></returns>
        public static IEnumerable<HtmlElement> GetAllElement(IEnumerable<HtmlElement> eles)
        {
            // The given elements come first, minus style and comment nodes. Then, for each given
            // element, the same list built from its children is appended, including the children
            // of the skipped ones.
            List<HtmlElement> subeles = new List<HtmlElement>(eles.Where(x => x.TagName != "style" && x.TagName != "!--"));
            foreach (var f in eles)
            {
                subeles.AddRange(GetAllElement(f.Children.ToArray()));
            }
            return subeles;
        }

        /// <summary>
        /// 获取指定标签下含有指定属性的元素的属性值
        /// </summary>
        /// <param name="tag">元素标签名</param>
        /// <param name="att">属性</param>
        /// <returns></returns>
        public IEnumerable<string> this[string tag, string att] => this[tag].Where(x => x.Attributes.ContainsKey(att)).Select(x => x.Attributes[att]);

        /// <summary>
        /// 获取节点集合的所有文本
        /// </summary>
        public static string GetAllInnerText(IEnumerable<HtmlElement> element)
        {
            // Only the given elements' own text is used, not their children's, and the pieces are
            // joined without separators; passing GetAllElement's result covers a whole tree.
            StringBuilder sb = new StringBuilder();
            // Script, style, comment and title text is skipped. The rest is HTML-decoded, so
            // entities like "&amp;" become "&".
            foreach (var f in element.Where(x => x.TagName != "script" && x.TagName != "style" && x.TagName != "!--" && x.TagName != "title"))
            {
                sb.Append(System.Web.HttpUtility.HtmlDecode(f.InnerText.Trim()));
            }

            return sb.ToString();
        }



        /// <summary>
        /// 尝试解析一段文本
        /// </summary>
        public static bool TryParse(string htmlstr, out IEnumerable<HtmlElement> eles, out string message)
        {
            try
            {
                // Tabs are removed along with line breaks. The html, body and head check is a
                // case-insensitive substring test over the whole text, so these words anywhere,
                // even in plain text, pass it.
                htmlstr = htmlstr.Replace("\r", string.Empty).Replace("\n", string.Empty).Replace("\t", string.Empty);
                string str = htmlstr.ToLower().Trim();
                if (!str.Contains("html") || !str.Contains("body") || !str.Contains("head"))
                {
                    // The exception is caught below, so an invalid document gives false, with this
                    // message after the prefix.
                    throw new ArgumentException("不是有效的html文档");
                }

                // This one-argument call binds to the flat parser Parse(src, idx).
                eles = HtmlElement.Parse(htmlstr);
                message = string.Empty;

                return true;
            }
            catch (Exception e)
            {
                eles = null;
                message = "html文档解析异常:" + e.Message;
                return false;
            }
        }
    }
}
