/*
 * Maps command labels, whether Korean menu text or English command ids, to a smaller set of icon
 * keys so that many commands can share one icon. Callers pass the raw label and get back either
 * the mapped key or the cleaned label in lower case.
 */
namespace AIExplorer.Views;

using System;
using System.Collections.Generic;

public static class CommandIconCatalog
{
    /// <summary>
    /// Keys compare ordinal and case-insensitive, so "NEW-TAB" and "new-tab" both give "plus".
    /// Several labels share one icon key, and the values are the keys that callers look up.
    /// </summary>
    private static readonly Dictionary<string,string> aliases = new(StringComparer.OrdinalIgnoreCase)
    {
        ["홈"]="home",["휴지통"]="recycle-bin",["AI 작업"]="ai-work",["내 할 일 카드"]="tasks",["할 일"]="tasks",
        ["숨김 항목"]="hidden",["열 너비 초기화"]="columns-reset",["자세히"]="details",["큰 아이콘"]="tiles",
        ["이미지 불러와 편집"]="image-edit",["입력한 경로로 이동"]="forward",["모두 선택"]="select-all",
        ["추천 앱"]="openwith",["추천 앱 불러오는 중"]="loading",["하위 폴더 없음"]="folder",
        ["태그·설정 내보내기"]="backup",["태그·설정 가져오기"]="restore",
        ["original"]="open",["new-tab"]="plus",["새 탭"]="plus",["new-folder"]="new",["tag-library"]="tag",
        ["태그 및 정보"]="tag",["right"]="reveal",["오른쪽 패널에서 열기"]="reveal",["새로 고침"]="refresh",
        ["theme"]="settings",["배경색 선택"]="settings",["현재 폴더 검색 준비"]="index",
        ["등록한 활성 폴더 전체 준비"]="index",["폴더별 인덱싱 설정"]="index",
        ["AI 키 관리 (등록됨)"]="key",["AI 키 등록/확인"]="key",["AI 요약"]="summary",
        ["자동 백업 폴더 열기"]="backup",["작업 진행 상태"]="tasks",["다른 앱 선택"]="openwith",["share"]="share",
        ["공유"]="share",["Windows 확장 메뉴"]="more",["windowsmenu"]="more",["newfolder"]="new",
        ["새 폴더"]="new",["폴더"]="new",["새로 만들기"]="new",["열기"]="open",["원본 앱으로 열기"]="open",["window"]="new-window",
        ["새 창에서 열기"]="new-window",["tab"]="plus",["새 탭에서 열기"]="plus",["연결 프로그램"]="openwith",
        ["reveal"]="reveal",["원래 폴더 열기"]="reveal",["파일 위치 열기"]="reveal",
        ["경로 복사"]="copypath",["잘라내기"]="cut",["복사"]="copy",["이 페이지 텍스트 복사"]="copy",
        ["현재 페이지 텍스트 복사"]="copy",["붙여넣기"]="paste",["이름 바꾸기"]="rename",["삭제"]="delete",
        ["휴지통 열기"]="recycle-bin",["즐겨찾기 추가/해제"]="favorite",["tags"]="tag",["태그 지정"]="tag",
        ["태그 관리"]="tag",["압축하기"]="compress",["압축 풀기"]="extract",["indexfolder"]="index",
        ["인덱싱 추가/설정"]="index",["본문 검색 준비"]="index",["검색 준비 상태"]="index",["검색 조건"]="filter",
        ["archive"]="cleanup",["파일 정리"]="cleanup",["버전 아카이빙"]="cleanup",["속성"]="properties",
        ["프로그램 정보"]="properties",["설정"]="settings",["작업 환경 열기"]="workspace",["작업환경 열기"]="workspace",
        ["작업 환경 저장"]="workspace-save",["현재 검색 저장"]="workspace-save",["좌우 폴더 보기"]="split",
        ["좌우 창 바꾸기"]="swap",["선택 항목을 반대편에 복사"]="copy-across",["선택 항목을 반대편으로 이동"]="move-across",
        ["작업 이력 · 되돌리기"]="undo",["닫은 탭 다시 열기"]="undo",["분류 정보 백업"]="backup",
        ["분류 정보 복구"]="restore",["AI 키 등록/관리"]="key",["탭 고정"]="pin",["탭 고정 해제"]="pin",
        ["화면 캡처"]="capture",["캡처"]="capture",["캡쳐"]="capture",["미리보기 창"]="preview",["모아노트"]="moa",
        ["모아노트 연결"]="moa",["rHWP로 열기"]="document",["rhwp"]="document",["텍스트 파일"]="document",
        ["메모장 새로 만들기"]="document",["바로가기 만들기"]="reveal",["windows-explorer"]="reveal",
        ["Windows 탐색기로 열기"]="reveal"};

    /// <summary>
    /// Unknown labels are not rejected but pass through lowercased, so the result is never null and
    /// a label with no alias serves as its own icon key.
    /// </summary>
    public static string Normalize(string key)
    {
        // Keeps only the text before the first tab, trims spaces, then strips trailing dots and
        // ellipses and trims again. For example "새 탭\tCtrl+T" becomes "새 탭", "열기 ..." becomes
        // "열기", and a null key becomes the empty string.
        string first=(key??"").Split('\t')[0].Trim().TrimEnd('.','…').Trim();
        return aliases.TryGetValue(first, out string canonical) ? canonical : first.ToLowerInvariant();
    }
}
