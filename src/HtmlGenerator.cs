/*
 * Produces the complete HTML, CSS and JavaScript page that a WebView2 host loads to show and edit
 * a vertically written script laid out on paper-sized sheets. GetHtmlSource picks the opening body
 * tag from the watermark flag and splices it into the fixed page text, so the flag is read again
 * on each call. Inside the page, render(data, focusId, focusPart) rebuilds every sheet from the
 * host's data, and edits, focus changes and key commands go back to the host as JSON messages
 * through window.chrome.webview.postMessage. Nothing in the script calls render itself, so the
 * sheet container stays empty until the host calls it after loading.
 */
namespace Scriptia;

using System;

/// <summary>
/// Holds no fields, so each call builds its string afresh and the class needs no setup before use.
/// </summary>
public static class HtmlGenerator
{
    /// <summary>
    /// Returns the whole page as one string with the body tag already swapped. Inside the page,
    /// render lays blocks out by measuring them. fillPage appends one row and reads its bounding
    /// box. If the row's left edge passes the page's left padding by more than half a pixel, it
    /// removes the row and stops. The exception is a page's first row, which is kept and counted so
    /// the block index always advances. Spread sheets fill the right page before the left and are
    /// numbered 2n+1 and 2n+2, so sheet index 1 shows '- 3 -' on the right and '- 4 -' on the left.
    /// </summary>
    public static string GetHtmlSource()
    {
        // When the flag is true, the tag gains the show-watermark class plus an overlay div. The
        // stylesheet hides .watermark-overlay by default and only under body.show-watermark makes
        // it a fixed, rotated, click-through layer at z-index 9999 over the viewport. When the
        // flag is false, a plain body tag is substituted and the markup is unchanged.
        string containerTag = LicenseConfig.ShowWatermark ? 
            "<body class='show-watermark'>\n    <div class='watermark-overlay'>Scriptia (無料お試し版)</div>" : 
            "<body>";

        // This is a raw, non-interpolated literal, so the CSS braces and the JavaScript ${...}
        // template expressions pass through as written; it holds one literal <body> tag, which the
        // Replace below targets. Cast rows use a computed pitch: with castSize 14 and
        // castLineHeight 1.5, 14 × 96/72 ≈ 18.67px and a 28px row. An A4 page with 20mm side
        // margins leaves 190mm ≈ 718.1px, minus 16px padding 702.1px, so floor(702.1 / 28) = 25
        // names per page. The cover loop always runs at least once and stops after 51 sheets;
        // content sheets stop after 501.
        string jsCode = """

<!DOCTYPE html>
<html>
<head>
    <style>
        :root {
            /* 基本設定 */
            --font-family: 'Yu Mincho', serif;
            --font-size: 16pt;
            --line-height: 1.8;

            /* 配役表専用設定 */
            --cast-font: 'Yu Mincho', serif;
            --cast-size: 14pt;
            --cast-line-height: 1.5;

            /* その他レイアウト変数 */
            --role-percent: 20%;
            --gutter-width: 30mm;
            --page-num-bottom: 10mm;
            
            --actor-font: 'Yu Mincho', serif;
            --actor-size: 9pt;
            --actor-color: #555;
            
            /* フォント設定用 */
            --togaki-font: 'Yu Mincho', serif;
            --togaki-size: 12pt;
            --scene1-font: 'Yu Mincho', serif;
            --scene1-size: 18pt;
            --scene2-font: 'Yu Mincho', serif;
            --scene2-size: 20pt;
        }

        @page { size: landscape; margin: 0; }
        body.no-print-notes .note-area { display: none !important; }
        
        @media print {
            /* 印刷時の用紙サイズ・向きをC#側の指定に自動追従させます */
            @page { size: auto; margin: 0; }

            * {
                -webkit-print-color-adjust: exact !important; /* 背景色・役名カラーの印刷を許可 */
                print-color-adjust: exact !important;         /* 標準CSS仕様 */
                box-shadow: none !important;
                text-shadow: none !important;
            }
            body { display: block !important; background-color: white !important; margin: 0 !important; padding: 0 !important; width: 100% !important; height: 100% !important; }
            .sheet { box-shadow: none !important; border: none !important; margin: 0 !important; page-break-after: always !important; overflow: hidden !important; }
            
            /* 印刷時のサイズ定義（縦横比の崩れを防止するため、高さは1mm引いた微調整値に統一） */
            .sheet.A3 { width: 420mm !important; height: 296mm !important; }
            .sheet.B4 { width: 364mm !important; height: 256mm !important; }
            .sheet.A4 { width: 210mm !important; height: 296mm !important; } 
            .sheet.B5 { width: 182mm !important; height: 256mm !important; } 
            
            .sheet:last-child { page-break-after: auto !important; }
            .gutter { border: none !important; color: transparent !important; background-color: transparent !important; }
            .row.selected { background-color: transparent !important; }
            .row { border-left: none !important; }
        }

        body { background-color: #555; display: flex; flex-direction: column; align-items: center; padding: 20px; margin: 0; font-family: var(--font-family); }
        .sheet { background-color: white; box-shadow: 0 0 15px rgba(0,0,0,0.5); display: flex; flex-direction: row; overflow: hidden; justify-content: center; align-items: stretch; margin-bottom: 20px; flex-shrink: 0; position: relative; }
        
        /* 通常プレビュー（倍率を下げたとき）のサイズが潰れないように定義 */
        .sheet.B4 { width: 364mm; height: 257mm; }
        .sheet.A3 { width: 420mm; height: 297mm; }
        .sheet.A4 { width: 210mm; height: 297mm; } 
        .sheet.B5 { width: 182mm; height: 257mm; } 

        .page-area { flex: 1; height: 100%; box-sizing: border-box; writing-mode: vertical-rl; display: flex; align-content: flex-start; flex-wrap: wrap; gap: 0; position: relative; }
        .gutter { flex: none; background-color: #F8F8F8; border-left: 1px dashed #CCC; border-right: 1px dashed #CCC; display: flex; align-items: center; justify-content: center; writing-mode: vertical-rl; color: #CCC; height: 100%; }
        .page-number { position: absolute; font-size: 10pt; color: #555; width: 100px; text-align: center; pointer-events: none; writing-mode: horizontal-tb; bottom: var(--page-num-bottom); left: 50%; transform: translateX(-50%); }
        .row { 
            font-size: var(--font-size); 
            line-height: var(--line-height); 
            margin: 0; 
            border-left: 1px solid #EEE; 
            height: 100%; 
            display: flex; 
            flex-direction: row; 
            padding: 0; 
            flex-shrink: 0; 
        }

        .row.selected { 
            background-color: rgba(255, 255, 0, 0.1); 
            border-left: 1px solid #CCC; 
        }

        .row:hover { 
            border-left: 1px solid #DDD; 
        }
        .role-area { height: var(--role-percent); width: 100%; border-bottom: 1px solid #000; display: flex; flex-direction: column; justify-content: flex-start; align-items: flex-start; font-weight: bold; box-sizing: border-box; white-space: pre; flex-shrink: 0; outline: none; padding-right: 10px; padding-left: 5px; position: relative; }
        .actor-name-overlay { position: absolute; top: 0; left: 0; width: 100%; height: 100%; pointer-events: none; display: flex; flex-direction: column; justify-content: flex-start; align-items: flex-end; writing-mode: vertical-rl; font-family: var(--actor-font); font-size: var(--actor-size); color: var(--actor-color); padding-right: 2px; padding-left: 0; }
        .dialogue-area { flex: 1; width: 100%; padding-right: 10px; padding-left: 10px; padding-top: 5px; box-sizing: border-box; white-space: pre-wrap; word-break: break-all; display: block; flex-direction: column; justify-content: flex-start; }
        .align-top { align-items: flex-start; text-align: left; }
        .align-center { align-items: center; text-align: center; }
        .row.togaki .role-area { font-size: var(--togaki-size) !important; font-family: var(--togaki-font) !important; border-bottom: none; background-color: transparent !important; color: transparent; pointer-events: none; }
        .row.togaki .dialogue-area { font-size: var(--togaki-size) !important; font-family: var(--togaki-font) !important; color: #555; padding-top: 2em; }
        .row.scene_normal .role-area { font-size: var(--scene1-size) !important; font-family: var(--scene1-font) !important; border-bottom: 1px solid #000; }
        .row.scene_normal .dialogue-area { font-size: var(--scene1-size) !important; font-family: var(--scene1-font) !important; border: 2px solid #000; font-weight: bold; margin: 0 2px; cursor: pointer; }
        .row.scene_double .role-area { font-size: var(--scene2-size) !important; font-family: var(--scene2-font) !important; border-bottom: 1px solid #000; }
        .row.scene_double .dialogue-area { font-size: var(--scene2-size) !important; font-family: var(--scene2-font) !important; border: 6px double #000; font-weight: bold; margin: 0 2px; cursor: pointer; }
        [contenteditable]:focus { outline: none; }
        .note-area { position: absolute; bottom: 5px; right: 5px; width: auto; height: auto; pointer-events: none; z-index: 10; display: flex; flex-direction: row-reverse; align-items: flex-end; }
        .note-text { writing-mode: vertical-rl; background-color: rgba(255, 255, 255, 0.9); border: 1px solid; padding: 4px; border-radius: 4px; max-height: 150px; white-space: pre-wrap; box-shadow: 1px 1px 3px rgba(0,0,0,0.2); margin-right: 2px; }
        .cover-content { width: 100%; height: 100%; display: flex; flex-direction: column; justify-content: center; align-items: center; writing-mode: vertical-rl; font-size: 2em; font-weight: bold; border: none; padding: 20px; box-sizing: border-box; white-space: pre-wrap; text-align: center; outline: none; }
        .cover-content:hover { background-color: #FAFAFA; }

        /* 配役表ボックス：親のpage-area内側に100%フィットさせる */
        .cast-content {
            width: 100%; 
            height: 100%;
            padding: 0; 
            margin: 0;
            box-sizing: border-box;
            border: none;
            overflow: hidden;
            outline: none;
            font-family: var(--cast-font);
            font-size: var(--cast-size);
            line-height: var(--cast-line-height);
            display: flex;
            flex-direction: column;
        }
        .cast-content:hover { background-color: #FAFAFA; }

        /* 無料版用ウォーターマーク（透かし文字）CSS */
        .watermark-overlay {
            display: none;
        }
        body.show-watermark .watermark-overlay {
            display: flex !important;
            position: fixed;
            top: 0; left: 0; width: 100%; height: 100%;
            justify-content: center; align-items: center;
            pointer-events: none;
            z-index: 9999;
            font-size: 40pt;
            font-weight: bold;
            color: rgba(180, 180, 180, 0.35);
            writing-mode: horizontal-tb;
            transform: rotate(-30deg);
            white-space: nowrap;
        }

    </style>
</head>
<body>
    <div id='sheet-container'></div>

<script>
        const DEBUG_MODE = true; 

        function logDebug(...args) {
            if (DEBUG_MODE) {
                console.log(...args);
            }
        }

        function escapeHtml(s) {
            return String(s)
                .replace(/&/g, '&amp;')
                .replace(/</g, '&lt;')
                .replace(/>/g, '&gt;')
                .replace(/"/g, '&quot;')
                .replace(/'/g, '&#39;');
        }

        let currentSelectedId = null;
        let isRenderingFocus = false;
        let hasSavedHistoryForCurrentFocus = false;
        let isComposing = false;

        document.addEventListener('compositionstart', () => { 
            isComposing = true; 
        });
        document.addEventListener('compositionend', (e) => { 
            isComposing = false; 

            // 変換が確定した瞬間、現在編集していた入力欄の最新文字列を1回だけ確実にC#へ強制同期させます
            const activeEl = document.activeElement;
            if (activeEl && (activeEl.classList.contains('dialogue-area') || activeEl.classList.contains('role-area'))) {
                const parentRow = activeEl.closest('.row');
                if (parentRow) {
                    const id = parentRow.dataset.id;
                    let text = activeEl.innerText;
                    if (text.endsWith('\n')) text = text.replace(/\n$/, '');
                    
                    if (!hasSavedHistoryForCurrentFocus) {
                        window.chrome.webview.postMessage(JSON.stringify({ type: 'saveHistory' }));
                        hasSavedHistoryForCurrentFocus = true;
                    }
                    const type = activeEl.classList.contains('dialogue-area') ? 'updateText' : 'updateRole';
                    window.chrome.webview.postMessage(JSON.stringify({ type: type, id: id, text: text }));
                }
            }
        });

        function updateBlockNote(id, text) { 
            const row = document.querySelector(`.row[data-id='${id}']`);
            if(!row) return;
            const noteArea = row.querySelector('.note-text');
            if(noteArea) noteArea.innerText = text; 
        }

        function getCaretOffset(element) {
            let caretOffset = 0;
            const sel = window.getSelection();
            if (sel.rangeCount > 0) {
                try {
                    const range = sel.getRangeAt(0);
                    const preCaretRange = range.cloneRange();
                    preCaretRange.selectNodeContents(element);
                    preCaretRange.setEnd(range.endContainer, range.endOffset);
                    caretOffset = preCaretRange.toString().length;
                } catch (e) {
                    caretOffset = 0;
                }
            }
            return caretOffset;
        }

        function setCaretOffset(element, offset) {
            const range = document.createRange();
            const sel = window.getSelection();
            let charCount = 0;
            const nodeStack = [element];
            let node;
            let found = false;

            while (nodeStack.length > 0) {
                node = nodeStack.pop();
                if (node.nodeType === Node.TEXT_NODE) {
                    const nextCharCount = charCount + node.length;
                    if (offset >= charCount && offset <= nextCharCount) {
                        range.setStart(node, offset - charCount);
                        range.collapse(true);
                        found = true;
                        break;
                    }
                    charCount = nextCharCount;
                } else {
                    let i = node.childNodes.length;
                    while (i--) {
                        nodeStack.push(node.childNodes[i]);
                    }
                }
            }

            if (found) {
                sel.removeAllRanges();
                sel.addRange(range);
            } else {
                try {
                    range.selectNodeContents(element);
                    range.collapse(false);
                    sel.removeAllRanges();
                    sel.addRange(range);
                } catch (e) {}
            }
        }

        function render(data, focusId, focusPart) {
            logDebug('[JS Debug] render() execution starting. focusId:', focusId, 'focusPart:', focusPart);
            
            // 大文字小文字（paperSize と PaperSize）両方のプロパティに対応
            const sizeRaw = (data && data.meta) ? (data.meta.paperSize || data.meta.PaperSize || '') : '';
            const paperUpper = String(sizeRaw).trim().toUpperCase();
            const isSingle = (paperUpper === 'A4' || paperUpper === 'B5');

            logDebug('[JS Debug] Parsed paper size:', paperUpper, 'isSingleMode:', isSingle);

            let savedFocusBlockId = null;
            let savedFocusPart = null;
            let savedCaretOffset = 0;

            const activeEl = document.activeElement;
            if (activeEl && (activeEl.classList.contains('dialogue-area') || activeEl.classList.contains('role-area'))) {
                const parentRow = activeEl.closest('.row');
                if (parentRow) {
                    savedFocusBlockId = parentRow.dataset.id;
                    savedFocusPart = activeEl.classList.contains('dialogue-area') ? 'dialogue' : 'role';
                    savedCaretOffset = getCaretOffset(activeEl);
                }
            }

            const memScroll = window.scrollY;
            const container = document.getElementById('sheet-container');
            
            container.innerHTML = '';
            
            const r = document.documentElement.style;
            const l = data.meta.layout;
            
            r.setProperty('--role-percent', l.roleAreaPercent + '%');
            r.setProperty('--line-height', l.lineHeight);
            r.setProperty('--font-size', l.fontSizePt + 'pt');
            r.setProperty('--font-family', l.fontFamily);
            
            r.setProperty('--cast-font', l.castFont || l.fontFamily);
            r.setProperty('--cast-size', (l.castSize || 14) + 'pt');
            r.setProperty('--cast-line-height', (l.castLineHeight || 1.5));

            r.setProperty('--page-num-bottom', l.pageNumBottomMm + 'mm');
            r.setProperty('--togaki-font', l.togakiFont || l.fontFamily);
            r.setProperty('--togaki-size', (l.togakiSize || l.fontSizePt) + 'pt');
            r.setProperty('--scene1-font', l.scene1Font || l.fontFamily);
            r.setProperty('--scene1-size', (l.scene1Size || l.fontSizePt) + 'pt');
            r.setProperty('--scene2-font', l.scene2Font || l.fontFamily);
            r.setProperty('--scene2-size', (l.scene2Size || l.fontSizePt) + 'pt');
            r.setProperty('--actor-font', l.actorNameFont || l.fontFamily);
            r.setProperty('--actor-size', (l.actorNameSize || 9) + 'pt');
            r.setProperty('--actor-color', l.actorNameColor || '#555');

            if (isSingle) {
                r.setProperty('--gutter-width', '0mm');
            } else {
                r.setProperty('--gutter-width', l.gutterWidth + 'mm');
            }

            if (data.meta.layout.printNotes) document.body.classList.remove('no-print-notes');
            else document.body.classList.add('no-print-notes');

            const totalBlocks = data.blocks.length;
            let blockIndex = 0;
            let sheetIndex = 0;

if (data.showCoverPage) {
                let remainingChars = [...(data.characters || [])];
                
                let maxActorLen = 5;
                if (data.characters && data.characters.length > 0) {
                     const lengths = data.characters.map(c => (c.actorName || '').length);
                     const max = Math.max(...lengths);
                     if (max > maxActorLen) maxActorLen = max;
                }

                let paperWidthMm = 364;
                if (paperUpper === 'A3') paperWidthMm = 420;
                else if (paperUpper === 'A4') paperWidthMm = 210;
                else if (paperUpper === 'B5') paperWidthMm = 182;

                // 1. フォントサイズ(pt)と行間から「1行あたりの物理的太さ(px)」を厳密計算
                const castSizePt = l.castSize || 14;
                const castLineHeight = l.castLineHeight || 1.5;
                const castFontSizePx = castSizePt * (96.0 / 72.0); // 1pt = 1.3333px (96DPI)
                const rowPitchPx = castFontSizePx * castLineHeight; // 1行の占有幅(px)

                // 2. 片面ページの全幅(mm)
                const singlePageWidthMm = isSingle ? paperWidthMm : ((paperWidthMm - l.gutterWidth) / 2);

                // 3. 余白(mm)から「1ページに収まる正確な最大行数」を算出する計算関数
                const calcMaxLines = (marginSideMm) => {
                    const printableMm = singlePageWidthMm - marginSideMm;
                    const printablePx = printableMm * 3.779527559; // 1mm = 3.7795px
                    const innerPaddingPx = 16; // 配役コンテナの内側パディング(左右計16px)
                    const effectiveWidthPx = Math.max(0, printablePx - innerPaddingPx);
                    let maxLines = Math.floor(effectiveWidthPx / rowPitchPx);
                    return maxLines < 1 ? 1 : maxLines;
                };

                // 単体ページ / 見開き右ページ / 見開き左ページ それぞれの収容可能行数
                const maxLinesSingle = calcMaxLines(l.marginLeft + l.marginRight);
                const maxLinesRight  = calcMaxLines(l.marginRight);
                const maxLinesLeft   = calcMaxLines(l.marginLeft);

                let castPageIndex = 0;
                
                while (castPageIndex === 0 || remainingChars.length > 0) {
                    const sheet = document.createElement('div');
                    sheet.className = 'sheet ' + paperUpper;

                    const createCastPage = (targetPageDiv) => {
                        const castDiv = document.createElement('div');
                        castDiv.className = 'cast-content';
                        castDiv.contentEditable = false;
                        castDiv.addEventListener('focus', () => { window.chrome.webview.postMessage(JSON.stringify({ type: 'focus', id: null })); });
                        const castContainer = document.createElement('div');
                        castDiv.appendChild(castContainer);
                        targetPageDiv.appendChild(castDiv);
                        return castContainer;
                    };

                    if (isSingle) {
                        const page = document.createElement('div');
                        page.className = 'page-area';
                        page.style.cssText = 'width: 100%; height: 100%; box-sizing: border-box; padding-top: ' + l.marginTop + 'mm; padding-bottom: ' + l.marginBottom + 'mm; padding-right: ' + l.marginRight + 'mm; padding-left: ' + l.marginLeft + 'mm;';

                        if (castPageIndex === 0) {
                            const coverDiv = document.createElement('div');
                            coverDiv.className = 'cover-content';
                            coverDiv.contentEditable = true;
                            coverDiv.innerText = data.coverText || '';
                            coverDiv.addEventListener('focus', () => { window.chrome.webview.postMessage(JSON.stringify({ type: 'focus', id: null })); });
                            coverDiv.addEventListener('input', (e) => { window.chrome.webview.postMessage(JSON.stringify({ type: 'updateCover', text: e.target.innerText })); });
                            page.appendChild(coverDiv);
                        } else {
                            const containerCast = createCastPage(page);
                            fillCastContainer(containerCast, remainingChars, maxActorLen, maxLinesSingle, rowPitchPx, castSizePt);
                        }
                        sheet.appendChild(page);
                    } else {
                        const pageLeft = document.createElement('div'); pageLeft.className = 'page-area'; 
                        const gutter = document.createElement('div'); gutter.className = 'gutter'; gutter.innerText = '山折り'; gutter.style.width = l.gutterWidth + 'mm';
                        const pageRight = document.createElement('div'); pageRight.className = 'page-area'; 

                        const widthStyle = 'width: calc(50% - (' + l.gutterWidth + 'mm / 2)); height: 100%; box-sizing: border-box;';
                        const commonPadding = 'padding-top: ' + l.marginTop + 'mm; padding-bottom: ' + l.marginBottom + 'mm;';
                        pageRight.style.cssText = widthStyle + commonPadding + 'padding-right: ' + l.marginRight + 'mm; padding-left: 0;';
                        pageLeft.style.cssText = widthStyle + commonPadding + 'padding-left: ' + l.marginLeft + 'mm; padding-right: 0;';

                        if (castPageIndex === 0) {
                            // 表紙(右) ＋ 配役表1ページ目(左)
                            const container1 = createCastPage(pageLeft);
                            fillCastContainer(container1, remainingChars, maxActorLen, maxLinesLeft, rowPitchPx, castSizePt);

                            const coverDiv = document.createElement('div');
                            coverDiv.className = 'cover-content';
                            coverDiv.contentEditable = true;
                            coverDiv.innerText = data.coverText || '';
                            coverDiv.addEventListener('focus', () => { window.chrome.webview.postMessage(JSON.stringify({ type: 'focus', id: null })); });
                            coverDiv.addEventListener('input', (e) => { window.chrome.webview.postMessage(JSON.stringify({ type: 'updateCover', text: e.target.innerText })); });
                            pageRight.appendChild(coverDiv);
                        } else {
                            // 配役表の続き（右ページ → 左ページの順）
                            if (remainingChars.length > 0) {
                                const containerR = createCastPage(pageRight);
                                fillCastContainer(containerR, remainingChars, maxActorLen, maxLinesRight, rowPitchPx, castSizePt);
                            }
                            if (remainingChars.length > 0) {
                                const containerL = createCastPage(pageLeft);
                                fillCastContainer(containerL, remainingChars, maxActorLen, maxLinesLeft, rowPitchPx, castSizePt);
                            }
                        }
                        sheet.appendChild(pageLeft); sheet.appendChild(gutter); sheet.appendChild(pageRight);
                    }

                    container.appendChild(sheet); 
                    castPageIndex++;
                    if (castPageIndex > 50) break;
                }
            }







            while (blockIndex < totalBlocks) {
                const sheet = document.createElement('div');
                sheet.className = 'sheet ' + paperUpper;

                if (isSingle) {
                    const page = document.createElement('div');
                    page.className = 'page-area';
                    page.style.cssText = 'width: 100%; padding-top: ' + l.marginTop + 'mm; padding-bottom: ' + l.marginBottom + 'mm; padding-right: ' + l.marginRight + 'mm; padding-left: ' + l.marginLeft + 'mm;';
                    sheet.appendChild(page);

                    if (l.showPageNumbers) {
                        const num = document.createElement('div');
                        num.className = 'page-number';
                        num.innerText = '- ' + (sheetIndex + 1) + ' -';
                        page.appendChild(num);
                    }
                    container.appendChild(sheet);
                    fillPage(page, data, () => blockIndex, (idx) => blockIndex = idx);
                } else {
                    const pageLeft = document.createElement('div'); pageLeft.className = 'page-area'; 
                    const gutter = document.createElement('div'); gutter.className = 'gutter'; gutter.innerText = '山折り'; gutter.style.width = l.gutterWidth + 'mm';
                    const pageRight = document.createElement('div'); pageRight.className = 'page-area'; 
                    const widthStyle = 'width: calc(50% - (' + l.gutterWidth + 'mm / 2));';
                    const commonPadding = 'padding-top: ' + l.marginTop + 'mm; padding-bottom: ' + l.marginBottom + 'mm;';
                    pageRight.style.cssText = widthStyle + commonPadding + 'padding-right: ' + l.marginRight + 'mm; padding-left: 0;';
                    pageLeft.style.cssText = widthStyle + commonPadding + 'padding-left: ' + l.marginLeft + 'mm; padding-right: 0;';
                    sheet.appendChild(pageLeft); sheet.appendChild(gutter); sheet.appendChild(pageRight);
                    if (l.showPageNumbers) {
                        const numR = document.createElement('div'); numR.className = 'page-number'; numR.innerText = '- ' + ((sheetIndex * 2) + 1) + ' -'; pageRight.appendChild(numR);
                        const numL = document.createElement('div'); numL.className = 'page-number'; numL.innerText = '- ' + ((sheetIndex * 2) + 2) + ' -'; pageLeft.appendChild(numL);
                    }
                    
                    container.appendChild(sheet); 
                    
                    fillPage(pageRight, data, () => blockIndex, (idx) => blockIndex = idx);
                    if (blockIndex < totalBlocks) fillPage(pageLeft, data, () => blockIndex, (idx) => blockIndex = idx);
                }

                sheetIndex++;
                if(sheetIndex > 500) break;
            }

            // 台本が完全に空っぽのとき、フリーズしたように見えるのを防ぐため、最低1枚の白紙を画面に残す
            if (totalBlocks === 0 && !data.showCoverPage) {
                const sheet = document.createElement('div');
                sheet.className = 'sheet ' + paperUpper;
                const page = document.createElement('div');
                page.className = 'page-area';
                page.style.cssText = 'width: 100%; padding-top: ' + l.marginTop + 'mm; padding-bottom: ' + l.marginBottom + 'mm;';
                sheet.appendChild(page);
                container.appendChild(sheet);
            }

            window.scrollTo(0, memScroll); 

            let targetBlockId = focusId || savedFocusBlockId;
            let targetPart = focusPart || savedFocusPart || 'dialogue';

            if (targetBlockId) {
                requestAnimationFrame(() => {
                    const ids = targetBlockId.split(',');
                    document.querySelectorAll('.row').forEach(r => r.classList.remove('selected'));
                    let lastTargetRow = null;
                    ids.forEach(id => {
                        const row = document.querySelector(`.row[data-id='${id}']`);
                        if (row) {
                            row.classList.add('selected');
                            lastTargetRow = row;
                        }
                    });

                    if (lastTargetRow) {
                        currentSelectedId = ids[ids.length - 1];
                        isRenderingFocus = true;
                        
                        let targetEl = lastTargetRow.querySelector('.dialogue-area'); 
                        if (targetPart === 'role') {
                            const roleEl = lastTargetRow.querySelector('.role-area');
                            if (roleEl) targetEl = roleEl;
                        }
                        
                        if (targetEl) {
                            targetEl.focus({ preventScroll: true });
                            
                            if (targetBlockId === savedFocusBlockId && targetPart === savedFocusPart && savedCaretOffset > 0) {
                                setCaretOffset(targetEl, savedCaretOffset);
                            }
                            
                            targetEl.scrollIntoView({ block: 'nearest', inline: 'nearest' });
                        }
                        
                        setTimeout(() => { isRenderingFocus = false; }, 200);
                    }
                });
            }
        }

// 配役表のコンテナ描画関数（上下余白や高さの短縮に追従し、文字切れを防止）
// 配役表描画関数：行幅を固定化し、親ボックス（高さ・幅）に100%完全追従させる
        function fillCastContainer(container, remainingChars, maxLen, maxLinesPerPage, rowPitchPx, castSizePt) {
            const heightStyle = (maxLen + 2) + 'em';

            container.innerHTML = '';
            container.style.cssText = `
                width: 100%; 
                height: 100%; 
                writing-mode: vertical-rl;
                display: flex;
                flex-direction: column;
                flex-wrap: nowrap;
                align-content: flex-start;
                box-sizing: border-box;
                padding: 8px;
                overflow: hidden;
            `;

            let countInPage = 0;

            while (remainingChars.length > 0) {
                if (countInPage >= maxLinesPerPage) break;

                const c = remainingChars[0];

                const row = document.createElement('div');
                row.className = 'cast-row';
                
                // 行幅(横幅)を計算通りの rowPitchPx に固定し、高さは親に100%フィットさせる
                row.style.cssText = `
                    display: flex;
                    flex-direction: row;     
                    align-items: center; 
                    width: ${rowPitchPx}px;
                    height: 100%;
                    max-height: 100%;
                    flex-shrink: 0;
                    white-space: nowrap;
                    box-sizing: border-box;
                    justify-content: flex-start;
                `;
                
                const roleSpan = document.createElement('span');
                roleSpan.className = 'cast-role'; 
                roleSpan.innerText = '・' + c.name;
                roleSpan.style.cssText = `
                    font-size: ${castSizePt}pt;
                    font-weight: bold;
                    flex-shrink: 0;
                    white-space: nowrap;
                `;

                const dotsSpan = document.createElement('span');
                dotsSpan.className = 'cast-dots';
                dotsSpan.style.cssText = `
                    flex-grow: 1;
                    flex-shrink: 1;
                    width: 0px; 
                    border-bottom: none;
                    border-left: 2px dotted #888; 
                    margin: 0.3em 0; 
                    min-height: 5px;
                `;

                const actorSpan = document.createElement('span');
                actorSpan.className = 'cast-actor';
                actorSpan.style.cssText = `
                    font-size: ${castSizePt}pt;
                    display: inline-flex;
                    flex-direction: row;
                    justify-content: space-between;
                    align-items: center;
                    height: ${heightStyle}; 
                    flex-shrink: 0;
                    white-space: nowrap;
                `;

                const p1 = document.createElement('span'); p1.innerText = '(';
                const nm = document.createElement('span'); nm.className = 'cast-actor-name';
                nm.innerText = (c.actorName && c.actorName.trim() !== '') ? c.actorName : '　　　';
                nm.style.margin = 'auto 0';
                const p2 = document.createElement('span'); p2.innerText = ')';
                
                actorSpan.appendChild(p1); actorSpan.appendChild(nm); actorSpan.appendChild(p2);
                row.appendChild(roleSpan); row.appendChild(dotsSpan); row.appendChild(actorSpan);
                
                container.appendChild(row);

                remainingChars.shift();
                countInPage++;
            }
        }







        function fillPage(pageElement, data, getIndex, setIndex) {
            const style = window.getComputedStyle(pageElement);
            const pLeft = parseFloat(style.paddingLeft);
            const containerRect = pageElement.getBoundingClientRect();
            const limitLeft = containerRect.left + pLeft;
            let idx = getIndex();
            let countInPage = 0;
            while (idx < data.blocks.length) {
                const block = data.blocks[idx];
                const row = createBlockElement(block, data.characters, data.meta.layout);
                if (currentSelectedId === block.id) row.classList.add('selected');
                pageElement.appendChild(row);
                const rowRect = row.getBoundingClientRect();
                if (rowRect.left < limitLeft - 0.5) {
                    if (countInPage > 0) { pageElement.removeChild(row); break; } else { idx++; break; }
                }
                idx++; countInPage++;
            }
            setIndex(idx);
        }

        function createBlockElement(block, characters, layout) {
            const rowDiv = document.createElement('div');
            rowDiv.className = 'row ' + block.type;
            rowDiv.dataset.id = block.id;
            rowDiv.style.position = 'relative';

            const notifySelection = () => {
                const selectedRows = document.querySelectorAll('.row.selected');
                const ids = Array.from(selectedRows).map(r => r.dataset.id);
                const idStr = ids.length > 0 ? ids.join(',') : '';
                window.chrome.webview.postMessage(JSON.stringify({ type: 'focus', id: idStr }));
                if (rowDiv.classList.contains('selected')) currentSelectedId = block.id;
                else if (ids.length > 0) currentSelectedId = ids[ids.length - 1];
                else currentSelectedId = null;
            };

            const handlePaste = (e) => {
                e.preventDefault();
                const text = (e.clipboardData || window.clipboardData).getData('text');
                
                const sel = window.getSelection();
                if (!sel.rangeCount) return;
                
                sel.deleteFromDocument();
                
                const textNode = document.createTextNode(text);
                sel.getRangeAt(0).insertNode(textNode);
                
                sel.collapseToEnd();
                e.currentTarget.dispatchEvent(new Event('input'));
            };

            const handleDrop = (e) => {
                e.preventDefault();
                e.stopPropagation();
            };

            const toggleSelection = (e) => {
                if (e.ctrlKey || e.metaKey) {
                    rowDiv.classList.toggle('selected');
                    e.preventDefault(); e.stopPropagation();
                } else {
                    if (!rowDiv.classList.contains('selected')) {
                        document.querySelectorAll('.row').forEach(r => r.classList.remove('selected'));
                        rowDiv.classList.add('selected');
                    }
                }
                notifySelection();
            };

            const roleDiv = document.createElement('div');
            roleDiv.className = 'role-area';
            roleDiv.contentEditable = true;
            
            roleDiv.addEventListener('mousedown', (e) => {
                window.chrome.webview.postMessage(JSON.stringify({ type: 'focus', id: block.id, part: 'role' }));
                if (e.ctrlKey || e.metaKey || !rowDiv.classList.contains('selected')) {
                    if (e.ctrlKey || e.metaKey) toggleSelection(e);
                    else {
                        document.querySelectorAll('.row').forEach(r => r.classList.remove('selected'));
                        rowDiv.classList.add('selected');
                        notifySelection();
                    }
                }
            });

            roleDiv.addEventListener('focus', (e) => {
                hasSavedHistoryForCurrentFocus = false; 
                roleDiv.dataset.original = roleDiv.innerText;
                if (isRenderingFocus) return;
                logDebug('[JS Debug] roleDiv focused. ID:', block.id);
                
                window.chrome.webview.postMessage(JSON.stringify({ type: 'focus', id: block.id, part: 'role' }));
                
                if (!rowDiv.classList.contains('selected')) {
                    document.querySelectorAll('.row').forEach(r => r.classList.remove('selected'));
                    rowDiv.classList.add('selected');
                    currentSelectedId = block.id;
                }
                
            });

            roleDiv.addEventListener('blur', () => {
                if (roleDiv.dataset.original === undefined) return;
                
                const current = roleDiv.innerText.replace(/\r\n|\n|\r/g, '').trim();
                const original = roleDiv.dataset.original.replace(/\r\n|\n|\r/g, '').trim();
                
                if (current !== original) {
                    logDebug('[JS Debug] roleDiv content changed. Requesting render.');
                    window.chrome.webview.postMessage(JSON.stringify({ type: 'requestRender' }));
                } else {
                    logDebug('[JS Debug] roleDiv blurred. No changes detected.');
                }
            });

            const textDiv = document.createElement('div');
            textDiv.className = 'dialogue-area align-' + (block.align || 'top');
            textDiv.contentEditable = true;
            
            textDiv.addEventListener('mousedown', (e) => {
                window.chrome.webview.postMessage(JSON.stringify({ type: 'focus', id: block.id, part: 'dialogue' }));
                if (e.ctrlKey || e.metaKey) { toggleSelection(e); return; }
                if (block.type === 'togaki') {
                     if (!rowDiv.classList.contains('selected')) {
                         document.querySelectorAll('.row').forEach(r => r.classList.remove('selected'));
                         rowDiv.classList.add('selected');
                         notifySelection();
                     }
                }
            });

            textDiv.addEventListener('focus', (e) => {
                hasSavedHistoryForCurrentFocus = false; 
                textDiv.dataset.original = textDiv.innerText;
                if (isRenderingFocus) return;
                logDebug('[JS Debug] textDiv focused. ID:', block.id);
                
                window.chrome.webview.postMessage(JSON.stringify({ type: 'focus', id: block.id, part: 'dialogue' }));
                
                if (!rowDiv.classList.contains('selected') || document.querySelectorAll('.row.selected').length > 1) {
                    if (!e.ctrlKey && !e.metaKey) {
                        document.querySelectorAll('.row').forEach(r => r.classList.remove('selected'));
                        rowDiv.classList.add('selected');
                        currentSelectedId = block.id;
                    }
                }
            });

            textDiv.addEventListener('blur', () => {
                if (textDiv.dataset.original === undefined) return;
                
                const current = textDiv.innerText.replace(/\r\n|\n|\r/g, '').trim();
                const original = textDiv.dataset.original.replace(/\r\n|\n|\r/g, '').trim();
                
                if (current !== original) {
                    logDebug('[JS Debug] textDiv content changed. Requesting render.');
                    window.chrome.webview.postMessage(JSON.stringify({ type: 'requestRender' }));
                } else {
                    logDebug('[JS Debug] textDiv blurred. No changes detected.');
                }
            });

            let displayName = ''; 
            let displayColor = ''; 
            let actorName = ''; 
            
            let charObj = characters.find(c => c.id === block.characterId);

            if (block.customRole) {
                displayName = block.customRole;
                
                let matchChar = characters.find(c => c.name === block.customRole);

                if (!matchChar) {
                    const flattenedName = block.customRole.replace(/\r\n|\n|\r/g, '');
                    matchChar = characters.find(c => c.name === flattenedName);
                }

                if (!matchChar) {
                    const lines = block.customRole.split(/\r\n|\n|\r/);
                    for (const line of lines) {
                        const cleanName = line.trim();
                        if (cleanName) {
                            const found = characters.find(c => c.name === cleanName);
                            if (found) {
                                matchChar = found;
                                break;
                            }
                        }
                    }
                }

                if (matchChar) {
                    displayColor = matchChar.color;
                    actorName = matchChar.actorName;
                } else if (charObj) {
                    displayColor = charObj.color;
                    actorName = charObj.actorName;
                }
            } else {
                if (charObj) { 
                    displayName = charObj.name; 
                    displayColor = charObj.color; 
                    actorName = charObj.actorName; 
                }
            }

            roleDiv.innerHTML = escapeHtml(displayName).replace(/\r\n|\r|\n/g, '<br>'); 
            
            if (layout.showActorName && actorName && block.type === 'dialogue') {
                const actorDiv = document.createElement('div');
                actorDiv.className = 'actor-name-overlay';
                actorDiv.innerText = actorName;
                roleDiv.appendChild(actorDiv);
            }
            
            if (displayColor) roleDiv.style.backgroundColor = displayColor;
            
            textDiv.innerHTML = escapeHtml(block.text).replace(/\r\n|\r|\n/g, '<br>');

            roleDiv.addEventListener('paste', handlePaste); 
            textDiv.addEventListener('paste', handlePaste);
            roleDiv.addEventListener('drop', handleDrop);
            textDiv.addEventListener('drop', handleDrop);

            roleDiv.addEventListener('keydown', (e) => {
                if (e.key === 'Enter' || e.key === 'Tab') {
                    e.preventDefault();
                    textDiv.focus();
                }
            });

            roleDiv.addEventListener('input', (e) => { 
                if (isComposing) return; // IME変換中はC#へのリアルタイム同期を保留し、変換暴走を防ぐ
                if (!hasSavedHistoryForCurrentFocus) {
                    window.chrome.webview.postMessage(JSON.stringify({ type: 'saveHistory' }));
                    hasSavedHistoryForCurrentFocus = true;
                }
                let text = e.target.innerText;
                if (text.endsWith('\n')) {
                    text = text.replace(/\n$/, '');
                }
                window.chrome.webview.postMessage(JSON.stringify({ type: 'updateRole', id: block.id, text: text })); 
            });

            textDiv.addEventListener('keydown', (e) => {
                if (e.key === 'Enter') {
                    if (e.ctrlKey || e.metaKey) {
                        e.preventDefault();
                        window.chrome.webview.postMessage(JSON.stringify({ type: 'insertBlockBelow', id: block.id }));
                    } else {
                        e.preventDefault();
                        document.execCommand('insertLineBreak');
                    }
                }
            });

            textDiv.addEventListener('input', (e) => { 
                if (isComposing) return; // IME変換中はC#へのリアルタイム同期を保留し、変換暴走を防ぐ
                if (!hasSavedHistoryForCurrentFocus) {
                    window.chrome.webview.postMessage(JSON.stringify({ type: 'saveHistory' }));
                    hasSavedHistoryForCurrentFocus = true;
                }
                let text = e.target.innerText;
                if (text.endsWith('\n')) {
                    text = text.replace(/\n$/, '');
                }
                window.chrome.webview.postMessage(JSON.stringify({ type: 'updateText', id: block.id, text: text })); 
            });

            textDiv.addEventListener('dblclick', () => { window.chrome.webview.postMessage(JSON.stringify({ type: 'toggleAlign', id: block.id })); });
            
            if (block.note) {
                const noteDiv = document.createElement('div'); noteDiv.className = 'note-area';
                const noteText = document.createElement('div'); noteText.className = 'note-text';
                noteText.innerText = block.note; 
                noteText.style.color = block.noteColor || 'red'; 
                noteText.style.fontSize = (block.noteSize || 10) + 'pt'; 
                noteText.style.borderColor = block.noteColor || 'red';
                noteDiv.appendChild(noteText); rowDiv.appendChild(noteDiv);
            }

            rowDiv.appendChild(roleDiv); rowDiv.appendChild(textDiv);
            return rowDiv;
        }
    </script></body>
</html>
""";

// コード本体の<body>タグを、先ほど判定した親タグ（watermark-overlay入り）に書き換えて返します
        return jsCode.Replace("<body>", containerTag);
    }
}
