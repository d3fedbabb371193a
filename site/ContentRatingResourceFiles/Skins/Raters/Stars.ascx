<%@ Control Language="C#" %>
<div class="rater"><span class="stars" data-value="{rating}">&#9733;&#9733;&#9733;&#9733;&#9733;</span> <span class="total">{total}</span></div>
